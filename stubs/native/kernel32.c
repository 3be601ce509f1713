/* Stand-in for the Windows kernel32.dll calls the project imports, so they run under Mono on
 * Linux. SetThreadExecutionState keeps the thread's requested state and returns the previous
 * one, as Windows does; Linux has no per-thread power request to pass it to. */
#include <stdint.h>

static __thread uint32_t execution_state = 0x80000000u; /* ES_CONTINUOUS */

uint32_t SetThreadExecutionState(uint32_t state)
{
    uint32_t previous = execution_state;
    execution_state = state;
    return previous;
}
