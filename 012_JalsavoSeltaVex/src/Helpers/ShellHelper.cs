/*
 * Runs external programs without a shell, capturing their standard output and error line by line
 * and optionally forwarding each line to caller callbacks, and opens files through the operating
 * system's file associations. StartProcess is the core that the other process code builds on:
 * CommandExists treats a zero exit code with no exception as proof that a command is available.
 * ContainsMimeType is a standalone matcher for exact or trailing-wildcard MIME patterns.
 */
using Jalsavo.SeltaVex.Logger;
using System.Diagnostics;
using System.Text;

namespace Jalsavo.SeltaVex.Helpers
{
   public static class ShellHelper
   {
      /// <summary>
      /// Returns false both when the program cannot be started and when it runs but exits non-zero,
      /// for example on an unsupported version argument.
      /// </summary>
      public static async Task<bool> CommandExists(string command, string versionArgument)
      {
         var (exitCode, _, _, exception) = await StartProcess(command, versionArgument);

         return exitCode == 0 && exception == null;
      }

      public static string? ContainsMimeType(IEnumerable<string> mimeTypeList, string mimeType)
      {
         foreach (string compareMimeType in mimeTypeList)
         {
            // Check for wildcard match
            if (compareMimeType.EndsWith('*') && mimeType.StartsWith(compareMimeType[..^1]))
               return mimeType;

            // Check for exact match
            if (mimeType == compareMimeType)
               return mimeType;
         }

         return null;
      }

      /// <summary>
      /// Any exception is caught and returned in the tuple as exit code int.MinValue, null output,
      /// the exception text as error output and the exception itself; on success both outputs are
      /// trimmed, so a program printing nothing yields empty strings.
      /// </summary>
      public static async Task<(int exitCode, string? output, string? errorOutput, Exception? exception)> StartProcess(
         string filename,
         string? arguments = "",
         Action<string>? outputReceived = null,
         Action<string>? errorOutputReceived = null)
      {
         try
         {
            var process = new Process { StartInfo = new ProcessStartInfo { FileName = filename, Arguments = arguments, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };

            StringBuilder outputBuilder = new();
            StringBuilder errorBuilder = new();
            // Each stream signals its end with a null Data event, which completes these sources,
            // so the method does not read the builders before the last lines have arrived.
            TaskCompletionSource<bool> outputCloseEvent = new();
            TaskCompletionSource<bool> errorCloseEvent = new();

            if (outputReceived == null)
            {
               process.OutputDataReceived += (_, args) =>
               {
                  if (args.Data == null)
                  {
                     outputCloseEvent.SetResult(true);
                  }
                  else
                  {
                     // The builder is locked because the data events are raised on other threads
                     // while the method later reads it from its own continuation.
                     lock (outputBuilder)
                     {
                        outputBuilder.AppendLine(args.Data);
                     }
                  }
               };
            }
            else
            {
               process.OutputDataReceived += (_, args) =>
               {
                  if (args.Data == null)
                  {
                     outputCloseEvent.SetResult(true);
                  }
                  else
                  {
                     lock (outputBuilder)
                     {
                        outputBuilder.AppendLine(args.Data);
                     }

                     // The line is buffered before the callback runs, so the returned output
                     // contains it even if the callback is slow.
                     outputReceived(args.Data);
                  }
               };
            }

            if (errorOutputReceived == null)
            {
               process.ErrorDataReceived += (_, args) =>
               {
                  if (args.Data == null)
                  {
                     errorCloseEvent.SetResult(true);
                  }
                  else
                  {
                     lock (errorBuilder)
                     {
                        errorBuilder.AppendLine(args.Data);
                     }
                  }
               };
            }
            else
            {
               process.ErrorDataReceived += (_, args) =>
               {
                  if (args.Data == null)
                  {
                     errorCloseEvent.SetResult(true);
                  }
                  else
                  {
                     lock (errorBuilder)
                     {
                        errorBuilder.AppendLine(args.Data);
                     }

                     errorOutputReceived(args.Data);
                  }
               };
            }

            // Asynchronous reading can only begin after Start, which is why both BeginReadLine
            // calls follow it.
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            // Wait until the process is done (or its killed by windows) and the StandardOut and StandardError streams are closed
            await Task.WhenAll(Task.Run(process.WaitForExit), outputCloseEvent.Task, errorCloseEvent.Task);

            string output;

            // Taking the same lock here ensures every line appended by the event handlers is
            // visible before the text is built.
            lock (outputBuilder)
            {
               output = outputBuilder.ToString().Trim();
            }

            string errorOutput;

            lock (errorBuilder)
            {
               errorOutput = errorBuilder.ToString().Trim();
            }

            return (process.ExitCode, output, errorOutput, null);
         }
         catch (Exception e)
         {
            // int.MinValue marks that the process could not be run, as opposed to an exit code the
            // program returned.
            return (int.MinValue, null, e.ToString(), e);
         }
      }

      /// <summary>
      /// Opens the file with its associated application through the shell, without waiting for it,
      /// and logs a warning and returns false if starting throws.
      /// </summary>
      public static bool ExecuteFile(string filename)
      {
         try
         {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
               FileName = filename,
               UseShellExecute = true
            });

            return true;
         }
         catch (Exception ex)
         {
            RLog.Warning(ex, "Unable to execute file: {filename}", filename);

            return false;
         }
      }
   }
}
