/*
 * Stand-in for the Windows App Runtime's Microsoft.WindowsAppRuntime.dll, for the tests on Linux only.
 *
 * Loading the program's assembly runs Package.g.cs's module initializer, which calls the runtime's one
 * native entry point WindowsAppRuntime_EnsureIsLoaded. WinUI does not run here, so this stand-in only
 * lets that call return: it reports success (S_OK) and loads nothing. The test build compiles it with
 * gcc into libMicrosoft.WindowsAppRuntime.dll.so beside the tests, where .NET's loader finds it.
 */
int WindowsAppRuntime_EnsureIsLoaded(void)
{
    return 0;
}
