/* Stand-in for the Windows kernel32.dll calls the project imports, so they run under Mono on
 * Linux. SetThreadExecutionState keeps the thread's requested state and returns the previous
 * one, as Windows does; Linux has no per-thread power request to pass it to.
 * GetSystemPowerStatus answers from what Linux reports under /sys/class/power_supply: AC is
 * online when a mains (or USB) supply is online; with no such supply listed, when the battery
 * is not discharging, or when there is no battery either (a desktop, which Windows reports as
 * online). Battery percent and flags come from the first battery; times are unknown (-1). */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static __thread uint32_t execution_state = 0x80000000u; /* ES_CONTINUOUS */

uint32_t SetThreadExecutionState(uint32_t state)
{
    uint32_t previous = execution_state;
    execution_state = state;
    return previous;
}

typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    int32_t BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

static int read_text(const char *dir, const char *name, char *text, size_t size)
{
    char path[512];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    text[fread(text, 1, size - 1, f)] = 0;
    fclose(f);
    text[strcspn(text, "\n")] = 0;
    return 1;
}

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    const char *root = "/sys/class/power_supply";
    int mains = 0, online = 0, battery = 0, discharging = 0, charging = 0, percent = 255;
    char dir[512], text[64];
    struct dirent *entry;
    DIR *d = opendir(root);
    while (d && (entry = readdir(d))) {
        snprintf(dir, sizeof dir, "%s/%s", root, entry->d_name);
        if (entry->d_name[0] == '.' || !read_text(dir, "type", text, sizeof text))
            continue;
        if (!strcmp(text, "Mains") || !strcmp(text, "USB")) {
            mains = 1;
            online |= read_text(dir, "online", text, sizeof text) && atoi(text) == 1;
        } else if (!strcmp(text, "Battery") && !battery) {
            battery = 1;
            if (read_text(dir, "capacity", text, sizeof text))
                percent = atoi(text);
            if (read_text(dir, "status", text, sizeof text)) {
                discharging = !strcmp(text, "Discharging");
                charging = !strcmp(text, "Charging");
            }
        }
    }
    if (d)
        closedir(d);
    status->ACLineStatus = mains ? online : !discharging;
    status->BatteryFlag = !battery ? 128 : percent == 255 ? 255
        : (percent > 66 ? 1 : percent < 5 ? 4 : percent < 33 ? 2 : 0) | (charging ? 8 : 0);
    status->BatteryLifePercent = battery && percent <= 100 ? percent : 255;
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = -1;
    status->BatteryFullLifeTime = -1;
    return 1;
}
