/*
 * Appends timestamped lines to one text file per server and context, and reads recent lines back
 * as a backlog. WriteLine resolves the target path from the current preferences, builds the text
 * and queues an append action. A single background loop, started by the first WriteLine, takes the
 * queued actions in order and runs each on the thread pool, so appends happen one after another.
 * LogTargetFor serves both writing and the two backlog readers, and returns null when logging is
 * off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace monochrome
{
   internal class Logging
   {
      // this is to minimize the overhead of File Access: ordering the appends to the same file - to minimize seek penalty and increase readability
      // additionally, performing the work on a separate thread to aβcolocate work which is fence-dependent
      private static SemaphoreSlim loggingTrigger = new SemaphoreSlim(0);
      /// <summary>
      /// Each Release of the trigger matches one action added here, and the loop takes actions from
      /// the front.
      /// </summary>
      private static LinkedList<Action> loggingActions = new LinkedList<Action>();
      private static bool loggingLoopRunning = false;


      private static async void loggingLoop()
      {
         for (; ; )
         {
            await loggingTrigger.WaitAsync();

            // A signal that finds the queue empty ends the loop.
            if (loggingActions.First == null)
               break;

            Action action = loggingActions.First.Value;
            loggingActions.RemoveFirst();

            try
            {
               // Awaiting each action before taking the next keeps appends in queue order; an
               // exception from an action is swallowed so the loop continues.
               await Task.Run(() => { action(); });
            }
            catch { }
         }
      }


      /// <summary>
      /// Resolves an argument that starts with '.' against reference by walking its
      /// backslash-separated parts: "." is skipped, ".." moves to the parent, and any other part is
      /// appended. For example, ".\..\logs" against "C:\App\bin" gives "C:\App\logs". Any other
      /// argument, or a failure during the walk, is returned unchanged.
      /// </summary>
      static string ExpandRelative(string arg, string reference)
      {
         if (arg.Length > 0 && arg[0] == '.' && reference != null)
         {
            try
            {
               string[] parts = arg.Split('\\');

               string s = reference;
               foreach (string part in parts)
               {
                  if (part == ".")
                     continue;
                  else if (part == "..")
                  {
                     string? head = Path.GetDirectoryName(s);
                     if (head != null)
                        s = head;
                  }
                  else
                     s = Path.Combine(s, part);
               }

               arg = s;
            }
            catch { }
         }

         return arg;
      }


      // get the latest day's +1 answer
      static public string[] ReadBacklog(string server, string context)
      {
         DateTime now = DateTime.Now;
         string? path_yesterday = LogTargetFor(server, context, now - TimeSpan.FromDays(1));
         string? path_today = LogTargetFor(server, context, now);

         var total = new List<string>();

         // Yesterday's file is read first so lines come out in time order; a missing or unreadable
         // file adds nothing.
         if (path_yesterday != null)
         {
            try
            {
               string partial = File.ReadAllText(path_yesterday);
               total.AddRange(partial.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch { }
         }

         // Without day splitting both dates map to the same file, and this comparison keeps it
         // from being read twice.
         if (path_today != null && path_today != path_yesterday)
         {
            try
            {
               string partial = File.ReadAllText(path_today);
               total.AddRange(partial.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch { }
         }


         return total.ToArray();
      }

      // get the latest day's +l answer
      static public async Task<string[]> ReadBacklogAsync(string server, string context)
      {
         DateTime now = DateTime.Now;
         string? path_yesterday = LogTargetFor(server, context, now - TimeSpan.FromDays(1));
         string? path_today = LogTargetFor(server, context, now);

         var total = new List<string>();

         if (path_yesterday != null)
         {
            try
            {
               string partial = await File.ReadAllTextAsync(path_yesterday);
               total.AddRange(partial.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch { }
         }

         if (path_today != null && path_today != path_yesterday)
         {
            try
            {
               string partial = await File.ReadAllTextAsync(path_today);
               total.AddRange(partial.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch { }
         }

         return total.ToArray();
      }


      static public string? LogTargetFor(string server, string? context, DateTime time)
      {
         string? logFilePath = null;
         // Test if logging as required and prepare the log file path if so
         PreferencesData prefs = PreferencesManager.Current;
         if (prefs.useLogging)
         {
            string? logPath = prefs.loggingPath;

            // File name expansion: expand relative paths.
            var appPath = PreferencesManager.AppPath;
            if (appPath != null)
               logPath = ExpandRelative(logPath, appPath);

            // Files go into one folder per server under the logging path. A line with no context
            // goes to "[server].txt", and with day splitting the date in yyyy-MM-dd form is
            // appended after a comma.
            string logDir = Path.Combine(logPath, server);
            string logFileName;

            if (context == null)
               logFileName = "[server]";
            else
               logFileName = context;

            if (prefs.splitLogsByDays)
               logFileName += ", " + time.ToString("yyyy-MM-dd");

            logFileName += ".txt";

            // replace characters not allowed in file names
            char[] invalidChars = Path.GetInvalidFileNameChars();
            int searchFrom = 0;
            for (; ; )
            {
               // Each character that is not allowed in file names becomes an underscore. The
               // search resumes after the replaced position, which stays valid because the length
               // does not change.
               int found = logFileName.IndexOfAny(invalidChars, searchFrom);
               if (found < 0)
                  break;

               logFileName = logFileName.Substring(0, found) + "_" + logFileName.Substring(found + 1);
               searchFrom = found + 1;
            }

            logFilePath = Path.Combine(logDir, logFileName);
         }

         return logFilePath;
      }

      static public void WriteLine(string server, string? context, string line, string? timestamp = null)
      {
         DateTime timeNow = DateTime.Now;
         string? logFilePath = LogTargetFor(server, context, timeNow);

         if (logFilePath == null)
            return;

         // A timestamp that parses replaces the current time in the written line, while the target
         // file is still chosen from the current time.
         if (timestamp != null)
         {
            DateTime messageTime;
            if (DateTime.TryParse(timestamp, out messageTime))
               timeNow = messageTime;
         }

         if (!loggingLoopRunning)
         {
            loggingLoopRunning = true;
            loggingLoop();
         }
#pragma warning disable format // @formatter:off
        // The text is built at call time, so the timestamp format in effect now is used even when
        // the queued action runs later.
        string toAppend = timeNow.ToString(PreferencesManager.Current.loggingTimestampFormat)
                          + " " +  line + "\r\n";
#pragma warning restore format // @formatter:on

         loggingActions.AddLast(delegate
         {
            try
            {
               // The directory is created when needed; a failure here is ignored and the append
               // below is still attempted.
               string? dir = Path.GetDirectoryName(logFilePath);
               if (dir != null)
                  Directory.CreateDirectory(dir);
            }
            catch { }

            try
            {
               File.AppendAllText(logFilePath, toAppend, Encoding.UTF8);
            }
            catch { }
         });

         loggingTrigger.Release();
      }
   };
}
