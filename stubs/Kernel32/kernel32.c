/* STAND-IN: this file stands in for Windows' Kernel32 console calls (AttachConsole, FreeConsole), which
   don't exist here. Under Mono the program already writes to the console it was started from, so attaching
   and freeing succeed without doing anything. The program's Mono config maps Kernel32.dll to this library. */
int AttachConsole(int processId)
{
    (void)processId;
    return 1;
}

int FreeConsole(void)
{
    return 1;
}
