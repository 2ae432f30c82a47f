/* Stand-in for the kernel32.dll functions that the programs call: OpenProcess,
   QueryFullProcessImageName, CloseHandle and GetStdHandle, doing their work on Linux. Mono
   looks kernel32.dll up in its own process, so this library is preloaded with LD_PRELOAD. The
   Mono functions are looked up when called, so the library does nothing in other processes. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <uchar.h>
#include <unistd.h>

/* A handle is the process id, valid while /proc/<pid> exists. */
void *OpenProcess(unsigned rights, int inherit, int pid) {
  char path[64];
  snprintf(path, sizeof path, "/proc/%d", pid);
  return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

/* Writes the process's program path, the target of /proc/<pid>/exe, as UTF-16 with its length
   in characters. */
int QueryFullProcessImageName(void *process, unsigned flags, char16_t *buffer, int *size) {
  char link[64], path[4096];
  snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)process);
  ssize_t length = readlink(link, path, sizeof path - 1);
  if (length <= 0 || *size <= 0) return 0;
  iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
  if (convert == (iconv_t)-1) return 0;
  char *in = path, *out = (char *)buffer;
  size_t left = (size_t)length, room = (size_t)(*size - 1) * sizeof(char16_t);
  size_t result = iconv(convert, &in, &left, &out, &room);
  iconv_close(convert);
  if (result == (size_t)-1) return 0;
  *size = (int)((char16_t *)out - buffer);
  buffer[*size] = 0;
  return 1;
}

int CloseHandle(void *handle) {
  return 1;
}

/* Mono's FileStream takes only handles that Mono's own file layer opened, so standard input,
   output and error (-10, -11, -12) are opened again as /proc/self/fd/<n> through
   System.IO.MonoIO.Open. */
void *GetStdHandle(int kind) {
  void *(*get_corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
  void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
  void *(*method_from_name)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
  void *(*runtime_invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
  void *(*object_unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
  if (kind < -12 || kind > -10 || !get_corlib || !class_from_name || !method_from_name || !runtime_invoke || !object_unbox)
    return (void *)(intptr_t)-1;
  /* The char* overload of Open comes first among those with six parameters. */
  void *open = method_from_name(class_from_name(get_corlib(), "System.IO", "MonoIO"), "Open", 6);
  if (!open) return (void *)(intptr_t)-1;
  char16_t path[] = u"/proc/self/fd/0";
  path[14] = (char16_t)(u'0' + (-10 - kind));
  int mode = 3, rights = kind == -10 ? 1 : 2, share = 3, options = 0, error = 0;
  void *arguments[] = { path, &mode, &rights, &share, &options, &error };
  void *exception = NULL;
  void *result = runtime_invoke(open, NULL, arguments, &exception);
  return result && !exception ? *(void **)object_unbox(result) : (void *)(intptr_t)-1;
}
