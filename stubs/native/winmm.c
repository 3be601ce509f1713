/* Stand-in for the Windows winmm.dll timer calls that ProtocolUtil imports, so they run under
 * Mono on Linux. timeGetTime counts milliseconds on the monotonic clock; the period calls have
 * nothing to set on Linux and report success (TIMERR_NOERROR). */
#include <stdint.h>
#include <time.h>

uint32_t timeGetTime(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)((uint64_t)now.tv_sec * 1000u + (uint64_t)now.tv_nsec / 1000000u);
}

uint32_t timeBeginPeriod(uint32_t period) { (void)period; return 0; }

uint32_t timeEndPeriod(uint32_t period) { (void)period; return 0; }
