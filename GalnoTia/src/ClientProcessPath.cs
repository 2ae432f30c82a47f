/*
 * Gets the full executable path of a running process through Win32 calls, or null when the process
 * cannot be opened or queried. Read opens a limited-query handle, asks for the image name, and
 * passes it to WindowsPath, which rewrites a \Device\ path to a drive-letter path when a logical
 * drive maps to it; the handle is closed on every exit path.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

internal static class ClientProcessPath {
  const uint ProcessQueryLimitedInformation = 0x1000;

  [DllImport("kernel32.dll", SetLastError=true)]
  static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int size);

  [DllImport("kernel32.dll")]
  static extern bool CloseHandle(IntPtr handle);

  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
  static extern uint QueryDosDevice(string device, StringBuilder target, int size);

  static string WindowsPath(string path) {
    if (!path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) {
      return path;
    }

    foreach (string drive in Environment.GetLogicalDrives()) {
      var target = new StringBuilder(32768);
      // QueryDosDevice takes the drive without its trailing backslash ("C:" from "C:\"); a zero
      // return means the lookup failed, so that drive is skipped.
      if (QueryDosDevice(drive.Substring(0, 2), target, target.Capacity) == 0) {
        continue;
      }
      string physicalRoot = target.ToString();
      // The added backslash stops \Device\HarddiskVolume1 from matching \Device\HarddiskVolume10.
      if (!path.StartsWith(physicalRoot + @"\", StringComparison.OrdinalIgnoreCase)) {
        continue;
      }
      // For example, \Device\HarddiskVolume3\x\a.exe with C: mapped to \Device\HarddiskVolume3
      // becomes C:\x\a.exe.
      return drive.Substring(0, 2) + path.Substring(physicalRoot.Length);
    }
    return path;
  }

  internal static string Read(Process process) {
    IntPtr handle = IntPtr.Zero;
    try {
      handle = OpenProcess(ProcessQueryLimitedInformation, inherit: false, processId: process.Id);
      if (handle == IntPtr.Zero) {
        return null;
      }

      var buffer = new StringBuilder(32768);
      // The size is counted in characters; on success the call overwrites it with the length
      // actually written.
      int size = buffer.Capacity;
      return QueryFullProcessImageName(handle, flags: 0, path: buffer, size: ref size) ? WindowsPath(buffer.ToString()) : null;
    } catch (InvalidOperationException) {
      return null;
    } finally {
      if (handle != IntPtr.Zero) {
        CloseHandle(handle);
      }
    }
  }
}
