/*
 * Stand-in for the device maker's native management module (\RefDll\RDMC_A600.dll), which drives
 * the fingerprint device and talks to the maker's servers. It does neither: each call takes its
 * answer from the script file named by RDMC_SCRIPT, one line per answer, "<function> <answer>";
 * a call takes the next unused line of its function. With no line left an int function answers 0
 * and a string function "NO_ACTION_NECESSARY". A new script path starts the script afresh. Each
 * call is appended as "<function> <answer>" to the file named by RDMC_TRACE, when that is set.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ANSWER_SIZE 100

enum Function
{
    INITIALIZE_PROCESS, START_RDSERVICE, ATTACH_DEVICE, DETACH_DEVICE, INIT, KEY_ROTATION,
    SOFTWARE_UPDATE, UIDAI_CERT_UPDATE, UIDAI_CERT_FORCE_UPDATE, FUNCTION_COUNT
};

static const char *names[FUNCTION_COUNT] =
{
    "Initialize_process", "Start_RDservice", "attach_device", "detach_device", "Init", "Key_Rotation",
    "Software_Update", "uidai_cert_update", "uidai_cert_force_update"
};

static char script_path[4096];
static int used[FUNCTION_COUNT];

/* Writes the function's next unused answer, or fallback, into answer (ANSWER_SIZE bytes). */
static void next_answer(enum Function function, const char *fallback, char *answer)
{
    const char *path = getenv("RDMC_SCRIPT");
    size_t name_length = strlen(names[function]);
    char line[256];
    int seen = 0;
    FILE *file;

    if (path == NULL)
    {
        path = "";
    }
    if (strcmp(path, script_path) != 0)
    {
        snprintf(script_path, sizeof script_path, "%s", path);
        memset(used, 0, sizeof used);
    }
    snprintf(answer, ANSWER_SIZE, "%s", fallback);
    file = fopen(path, "r");
    if (file == NULL)
    {
        return;
    }
    while (fgets(line, sizeof line, file) != NULL)
    {
        if (strncmp(line, names[function], name_length) == 0 && line[name_length] == ' '
            && seen++ == used[function])
        {
            line[strcspn(line, "\r\n")] = '\0';
            snprintf(answer, ANSWER_SIZE, "%s", line + name_length + 1);
            used[function]++;
            break;
        }
    }
    fclose(file);
}

static void trace(enum Function function, const char *answer)
{
    const char *path = getenv("RDMC_TRACE");
    FILE *file = path == NULL ? NULL : fopen(path, "a");

    if (file != NULL)
    {
        fprintf(file, "%s %s\n", names[function], answer);
        fclose(file);
    }
}

static int int_answer(enum Function function)
{
    char answer[ANSWER_SIZE];

    next_answer(function, "0", answer);
    trace(function, answer);
    return atoi(answer);
}

static int string_answer(enum Function function, char *next_action)
{
    next_answer(function, "NO_ACTION_NECESSARY", next_action);
    trace(function, next_action);
    return 0;
}

int Initialize_process(const char *model)
{
    (void)model;
    return int_answer(INITIALIZE_PROCESS);
}

int Start_RDservice(void)
{
    return int_answer(START_RDSERVICE);
}

int attach_device(void)
{
    return int_answer(ATTACH_DEVICE);
}

int detach_device(void)
{
    return int_answer(DETACH_DEVICE);
}

int Init(char *next_action)
{
    return string_answer(INIT, next_action);
}

/* The module keeps the device's last access in last_acces_time_file, in the current folder. */
int Key_Rotation(char *next_action, char *next_rotation)
{
    next_rotation[0] = '\0';
    string_answer(KEY_ROTATION, next_action);
    if (strcmp(next_action, "NO_ACTION_NECESSARY") == 0)
    {
        FILE *file = fopen("last_acces_time_file", "w");

        if (file != NULL)
        {
            fclose(file);
        }
    }
    return 0;
}

int Software_Update(char *next_action)
{
    return string_answer(SOFTWARE_UPDATE, next_action);
}

int uidai_cert_update(char *next_action)
{
    return string_answer(UIDAI_CERT_UPDATE, next_action);
}

int uidai_cert_force_update(char *next_action)
{
    next_action[0] = '\0';
    return int_answer(UIDAI_CERT_FORCE_UPDATE);
}
