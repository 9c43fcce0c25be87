/* Stand-in for Windows' kernel32.dll SetThreadExecutionState, which GameLauncherService calls
 * (UtilityService.resetSleepTimer) at each progress tick. Mono looks kernel32.dll imports up in its
 * own process, so this library is put into the hosting process with LD_PRELOAD. There is no sleep
 * timer to reset here: it keeps the flags and returns the previous ones, as Windows does. */
static unsigned int execution_state;

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = execution_state;
    execution_state = flags;
    return previous;
}
