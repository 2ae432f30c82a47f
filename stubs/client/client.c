/* Stand-in for the game client, the native program that the launcher starts from
   native/<arch>/ and that is not here. It prints the folder it runs in, reads its standard
   input to the end and exits with the whole number on the last line it read (0 when there is
   none). The build compiles it to build/native/windows-x64/Telmebex Reborn.exe, so that it is
   found by that name as a running process, like the real client. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(void) {
  char folder[4096], line[4096], last[4096] = "";
  if (getcwd(folder, sizeof folder) != NULL) puts(folder);
  fflush(stdout);
  while (fgets(line, sizeof line, stdin) != NULL) strcpy(last, line);
  return atoi(last);
}
