/*
 * Queues incoming IRC events so an awaiting caller can pull them one at a time and stop at the
 * first one a filter accepts. Add appends an event and releases the semaphore once, so the
 * semaphore count tracks the queued events. WaitFor waits on the semaphore, takes the front event
 * and discards it whether or not the filter matches. Cancel empties the queue but still releases
 * once, and a waiter turns that signal without an event into a script abort.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IRCUtils;

namespace monochrome
{
   // This is an event stream from IIncomingEventClient, to wait synchronouly for replies
   internal class EventStream :
      IDisposable
   {

      public static TimeSpan ReplyTimeOut = TimeSpan.FromSeconds(20);

      /// <summary>
      /// Grows the base timeout by one step for every two commands, using integer halving: for 5
      /// commands, 1 + 5/2 = 3, so 20 seconds becomes 60 seconds.
      /// </summary>
      public static TimeSpan ReplyTimeOutEx(int commandCount)
      {
         return TimeSpan.FromTicks(ReplyTimeOut.Ticks * (1 + commandCount/2));
      }


      private LinkedList<IRCEvent> m_events;
      private SemaphoreSlim m_semaphore;
      private CancellationToken m_aborter;

      public EventStream() : this(CancellationToken.None) { }

      public EventStream(CancellationToken aborter)
      {
         m_aborter = aborter;
         m_semaphore = new SemaphoreSlim(0);
         m_events = new LinkedList<IRCEvent>();
      }

      public async Task<IRCEvent> WaitForReply(string what, TimeSpan timeout)
      {
         Func<IRCEvent, object> filter =
            (evt) => evt.What == what ? evt : null;

         return await WaitFor(filter, timeout) as IRCEvent;
      }

      public async Task<object> WaitFor(Func<IRCEvent, object> filter, TimeSpan timeout)
      {
         // Elapsed time is measured from entry, so each pass waits only for what is left of the
         // overall timeout instead of starting it again.
         DateTime entry = DateTime.Now;
         for (; ;)
         {
            TimeSpan timeElapsed = DateTime.Now - entry;
            if (timeElapsed >= timeout)
               throw new TimeoutException();

            if (await m_semaphore.WaitAsync(timeout - timeElapsed, m_aborter))
            {
               LinkedListNode<IRCEvent> node = m_events.First;
               // A release with nothing queued comes from Cancel.
               if (node == null)
                  throw new IRCScripts.ScriptAborted();

               IRCEvent evt = node.Value;
               m_events.RemoveFirst();

               object reply = filter(evt);
               if (reply != null)
                  return reply;
            }
         }
      }

      public async Task<object> WaitFor(EventFilter filter, TimeSpan timeout)
      {
         return await WaitFor(new Func<IRCEvent, object>(ev => filter(ev)), timeout);
      }

      public async Task<object> WaitFor(EventFilter filter)
      {
         return await WaitFor(filter, ReplyTimeOut);
      }

      public async Task<object> WaitFor(Func<IRCEvent, object> filter)
      {
         return await WaitFor(filter, ReplyTimeOut);
      }

      public void Add(IRCEvent evt)
      {
         m_events.AddLast(evt);
         m_semaphore.Release();
      }

      public void Cancel()
      {
         m_events.Clear();
         m_semaphore.Release();
      }

      protected virtual void Disposing()
      {
         m_semaphore.Dispose();
      }

      void IDisposable.Dispose()
      {
         Disposing();
      }
   }
}
