/*
 * Runs script code in a child process under a restricted Windows token and returns its output.
 * RunScriptInSandbox writes the code to a file in a fresh temporary directory.
 * RestrictedProcessRunner then builds a token with privileges removed and starts the interpreter
 * with stdout and stderr redirected to files in that directory. It waits with a timeout and reads
 * the files back. Runs are serialized by a shared lock, and the directory is deleted afterwards
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using TypinatorExpansion.Logging;

namespace TypinatorExpansion.Expansion
{
    public static class ScriptExecutor
    {
        private static readonly Log log = new Log();

        /// <summary>
        /// After ten seconds the child is terminated and an empty string is returned.
        /// </summary>
        private const int ScriptTimeoutMs = 10_000;

        private static readonly object RunLock = new object();

        /// <summary>
        /// UTF-8 without a byte order mark, so the script file starts directly with the code.
        /// </summary>
        private static readonly Encoding ScriptFileEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// Returns the trimmed stdout on exit code 0 and the trimmed stderr on any other exit code.
        /// It returns an empty string on timeout or on a logged non-Win32 failure, such as an I/O
        /// error or a null prefixArgs. It returns null when a Win32 call fails, for example when
        /// the executable cannot be started. The command line is the executable, then prefixArgs,
        /// then the script path.
        /// </summary>
        internal static string RunScriptInSandbox(string executable, string[] prefixArgs, string code, string extension)
        {
            // A new GUID per call gives each run its own directory, so writing the script needs no
            // lock.
            string scriptDir = Path.Combine(Path.GetTempPath(), $"typinator_script_{Guid.NewGuid():N}");
            string scriptPath = Path.Combine(scriptDir, "script" + extension);

            try
            {
                Directory.CreateDirectory(scriptDir);
                File.WriteAllText(scriptPath, code, ScriptFileEncoding);

                var arguments = new List<string>(prefixArgs.Length + 1);
                arguments.AddRange(prefixArgs);
                arguments.Add(scriptPath);

                // One run at a time: a child inherits every inheritable handle of this process, so it
                // would hold a concurrent run's output files open.
                lock (RunLock)
                {
                    return RestrictedProcessRunner.Run(executable, arguments, scriptDir, ScriptTimeoutMs);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Not logged here; the null tells the caller the process could not be created or
                // waited on.
                return null;
            }
            catch (Exception ex)
            {
                log.Warn("Script: execution failed ({}): {}", executable, ex.Message);
                return string.Empty;
            }
            finally
            {
                // Deletion errors are ignored, so a directory that cannot be removed is left
                // behind without changing the result.
                try { Directory.Delete(scriptDir, recursive: true); }
                catch { }
            }
        }

        
        [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
        private static class RestrictedProcessRunner
        {
            /// <summary>
            /// Win32 access rights, flags and return codes used with the calls below.
            /// </summary>
            private const uint TokenDuplicate = 0x0002;
            private const uint TokenAssignPrimary = 0x0001;
            private const uint TokenQuery = 0x0008;
            private const uint TokenAdjustDefault = 0x0080;
            private const uint TokenAdjustSessionId = 0x0100;
            private const uint DisableMaxPrivilege = 0x00000001;
            private const uint SecurityImpersonation = 2;
            private const uint TokenPrimary = 0x00000001;
            private const uint CreateNoWindow = 0x08000000;
            private const uint CreateUnicodeEnvironment = 0x00000400;
            private const uint StartfUseStdHandles = 0x00000100;
            private const uint WaitObject0 = 0x00000000;
            private const uint WaitTimeout = 0x00000102;
            private const uint Infinite = 0xFFFFFFFF;
            private const uint GenericWrite = 0x40000000;
            private const uint FileShareRead = 0x00000001;
            private const uint FileShareWrite = 0x00000002;
            private const uint CreateAlways = 2;
            private const uint FileAttributeNormal = 0x00000080;

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out SafeTokenHandle tokenHandle);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool CreateRestrictedToken(IntPtr existingTokenHandle, uint flags,
                uint disableSidCount, IntPtr sidsToDisable, uint deletePrivilegeCount, IntPtr privilegesToDelete,
                uint restrictedSidCount, IntPtr sidsToRestrict, out SafeTokenHandle newTokenHandle);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool DuplicateTokenEx(IntPtr existingTokenHandle, uint desiredAccess,
                IntPtr tokenAttributes, uint impersonationLevel, uint tokenType, out SafeTokenHandle newTokenHandle);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
                IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
                IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

            [DllImport("kernel32.dll")]
            private static extern IntPtr GetCurrentProcess();

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool CloseHandle(IntPtr handle);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetExitCodeProcess(IntPtr processHandle, out uint exitCode);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool TerminateProcess(IntPtr processHandle, uint exitCode);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode,
                ref SECURITY_ATTRIBUTES securityAttributes, uint creationDisposition, uint flagsAndAttributes,
                IntPtr templateFile);

            /// <summary>
            /// Creates the token, the output files and the process in that order and disposes of
            /// them in reverse. The child inherits the two file handles as stdout and stderr, and
            /// stdin is left unset. A negative timeoutMs waits without limit.
            /// </summary>
            public static string Run(string executable, IReadOnlyList<string> arguments, string workingDirectory, int timeoutMs)
            {
                using (SafeTokenHandle token = CreateRestrictedPrimaryToken())
                {
                    string commandLine = BuildCommandLine(executable, arguments);
                    string stdoutPath = Path.Combine(workingDirectory, "stdout.txt");
                    string stderrPath = Path.Combine(workingDirectory, "stderr.txt");

                    // bInheritHandle makes both file handles inheritable, which the child needs in
                    // order to write to them; CreateAlways truncates any earlier file.
                    var inheritable = new SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(), bInheritHandle = true };
                    using (SafeFileHandle stdoutHandle = CreateFile(stdoutPath, GenericWrite, FileShareRead | FileShareWrite, ref inheritable, CreateAlways, FileAttributeNormal, IntPtr.Zero))
                    {
                        if (stdoutHandle.IsInvalid)
                            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                        using (SafeFileHandle stderrHandle = CreateFile(stderrPath, GenericWrite, FileShareRead | FileShareWrite, ref inheritable, CreateAlways, FileAttributeNormal, IntPtr.Zero))
                        {
                            if (stderrHandle.IsInvalid)
                                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                            var si = new STARTUPINFO
                            {
                                cb = Marshal.SizeOf<STARTUPINFO>(),
                                dwFlags = StartfUseStdHandles,
                                hStdOutput = stdoutHandle.DangerousGetHandle(),
                                hStdError = stderrHandle.DangerousGetHandle()
                            };

                            // With a null application name, the executable is taken from the first
                            // quoted part of commandLine. A null environment gives the child this
                            // process's environment.
                            if (!CreateProcessAsUser(token.DangerousGetHandle(), null, commandLine,
                                    IntPtr.Zero, IntPtr.Zero, inheritHandles: true,
                                    CreateNoWindow | CreateUnicodeEnvironment, IntPtr.Zero, workingDirectory,
                                    ref si, out PROCESS_INFORMATION pi))
                                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                            try
                            {
                                uint wait = WaitForSingleObject(pi.hProcess, timeoutMs < 0 ? Infinite : (uint)timeoutMs);
                                if (wait == WaitTimeout)
                                {
                                    // Exit code 1 is passed to TerminateProcess, and the output
                                    // files are not read on this path.
                                    try { TerminateProcess(pi.hProcess, 1); }
                                    catch { }
                                    log.Warn("Script: timed out after {}ms ({})", timeoutMs, executable);
                                    return string.Empty;
                                }
                                if (wait != WaitObject0)
                                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                                if (!GetExitCodeProcess(pi.hProcess, out uint exitCode))
                                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                                // This process's copies of the file handles are closed before the
                                // files are read; the later Dispose calls from the using blocks
                                // then have no further effect.
                                stdoutHandle.Dispose();
                                stderrHandle.Dispose();
                                // Only trailing CR and LF are trimmed; other whitespace is kept.
                                string stdout = File.Exists(stdoutPath) ? File.ReadAllText(stdoutPath, Encoding.UTF8).TrimEnd('\r', '\n') : string.Empty;
                                if (exitCode != 0)
                                {
                                    string stderr = File.Exists(stderrPath) ? File.ReadAllText(stderrPath, Encoding.UTF8).TrimEnd('\r', '\n') : string.Empty;
                                    log.Warn("Script: non-zero exit code {} ({}): {}", exitCode, executable, stderr);
                                    return stderr;
                                }
                                return stdout;
                            }
                            finally
                            {
                                // Both handles from CreateProcessAsUser are closed on every path
                                // after a successful start, including timeout.
                                if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                                if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Opens this process's token and derives a copy with DisableMaxPrivilege and no
            /// disabled or restricting SIDs, so user and groups stay the same while privileges are
            /// removed. The copy is then duplicated as a primary token for CreateProcessAsUser. The
            /// caller owns the returned handle and must dispose of it; the intermediate tokens are
            /// closed on both success and failure.
            /// </summary>
            private static SafeTokenHandle CreateRestrictedPrimaryToken()
            {
                if (!OpenProcessToken(GetCurrentProcess(),
                        TokenDuplicate | TokenAssignPrimary | TokenQuery | TokenAdjustDefault | TokenAdjustSessionId,
                        out SafeTokenHandle processToken))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                using (processToken)
                {
                    if (!CreateRestrictedToken(processToken.DangerousGetHandle(), DisableMaxPrivilege,
                            0, IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, out SafeTokenHandle restricted))
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                    if (!DuplicateTokenEx(restricted.DangerousGetHandle(),
                            TokenDuplicate | TokenAssignPrimary | TokenQuery | TokenAdjustDefault | TokenAdjustSessionId,
                            IntPtr.Zero, SecurityImpersonation, TokenPrimary, out SafeTokenHandle primary))
                    {
                        restricted.Dispose();
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }

                    restricted.Dispose();
                    return primary;
                }
            }

            /// <summary>
            /// Every part, including executable, is wrapped in double quotes. As Windows parses it,
            /// backslashes are literal except before a '"': those and the ones before the closing
            /// quote are doubled, and each '"' inside is prefixed with a backslash.
            /// </summary>
            private static string BuildCommandLine(string executable, IReadOnlyList<string> arguments)
            {
                var sb = new StringBuilder();
                AppendQuoted(sb, executable);
                foreach (string arg in arguments)
                {
                    sb.Append(' ');
                    AppendQuoted(sb, arg);
                }
                return sb.ToString();
            }

            private static void AppendQuoted(StringBuilder sb, string value)
            {
                sb.Append('"');
                int backslashes = 0;
                foreach (char c in value)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }
                    // Pending backslashes are written once, or doubled plus one more to escape a
                    // following quote; for example, a\"b becomes "a\\\"b".
                    sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                    backslashes = 0;
                    sb.Append(c);
                }
                // Backslashes at the end are doubled so the closing quote stays a delimiter: C:\a
                // b\ becomes "C:\a b\\", and an empty value becomes "".
                sb.Append('\\', backslashes * 2);
                sb.Append('"');
            }

            /// <summary>
            /// The private parameterless constructor lets the marshaller create the handle for out
            /// parameters. A zero or -1 value counts as invalid, and CloseHandle releases the
            /// handle.
            /// </summary>
            private sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
            {
                private SafeTokenHandle() : base(ownsHandle: true) { }
                protected override bool ReleaseHandle() => CloseHandle(handle);
            }

            /// <summary>
            /// Field order and types follow the native STARTUPINFOW layout, and cb must be set to
            /// the marshalled size before use.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct STARTUPINFO
            {
                public int cb;
                public string lpReserved;
                public string lpDesktop;
                public string lpTitle;
                public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
                public ushort wShowWindow, cbReserved2;
                public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
            }

            /// <summary>
            /// Receives the new process and thread handles, which Run closes itself.
            /// </summary>
            private struct PROCESS_INFORMATION
            {
                public IntPtr hProcess, hThread;
                public int dwProcessId, dwThreadId;
            }

            /// <summary>
            /// lpSecurityDescriptor is left zero, which gives the handle the default security
            /// descriptor; bInheritHandle is marshalled as a 4-byte BOOL.
            /// </summary>
            private struct SECURITY_ATTRIBUTES
            {
                public int nLength;
                public IntPtr lpSecurityDescriptor;
                [MarshalAs(UnmanagedType.Bool)] public bool bInheritHandle;
            }
        }
    }
}
