using fastJSON;
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;

namespace BakinPlayerWrapper
{
    /// <summary>
    /// The type field of a WsTask: a command, or a reply to one (plain or error).
    /// </summary>
    public enum WsTaskType
    {
        TYPE_CMD = 0,
        TYPE_RET = 1,
        TYPE_RET_ERROR = 2
    }

    /// <summary>
    /// Shared by the socket thread and the game thread: waiters of sent tasks by id, and the
    /// commands received and not yet run.
    /// </summary>
    internal class TalteViaRpcPendingState
    {
        public readonly ConcurrentDictionary<int, WsTaskMutex> pending = new ConcurrentDictionary<int, WsTaskMutex>();
        public readonly ConcurrentQueue<WsTaskCmd> commands = new ConcurrentQueue<WsTaskCmd>();
    }

    internal static class TalteViaRpcDispatcher
    {
        /// <summary>
        /// Sorts one message from the socket: a command is queued for DequeueTasks, a reply wakes
        /// the SendTask waiting for its id. Replies for unknown ids (timed out) are dropped.
        /// </summary>
        public static void OnMessage(TalteViaRpcPendingState state, string messageText)
        {
            WsTaskAll task = JSON.ToObject<WsTaskAll>(messageText);
            if (task.type == (int)WsTaskType.TYPE_CMD)
            {
                state.commands.Enqueue(new WsTaskCmd(task));
                return;
            }
            WsTaskMutex waiter;
            if (state.pending.TryGetValue(task.id, out waiter))
            {
                waiter.ret = task.ret;
                waiter.err = task.error || task.type == (int)WsTaskType.TYPE_RET_ERROR;
                waiter.m.Set();
            }
        }

        /// <summary>
        /// Runs every queued command on the calling thread (the game's).
        /// </summary>
        public static void DequeueTasks(TalteViaRpcPendingState state, Action<WsTaskCmd> handler)
        {
            WsTaskCmd cmd;
            while (state.commands.TryDequeue(out cmd))
            {
                handler(cmd);
            }
        }

        /// <summary>
        /// Sends cmd under the next id and waits for its reply text. The timeout is handed to
        /// WaitOne as it is: 0 sends and does not wait (null), -1 waits without end. Null also on
        /// timeout, an error reply, or when the link is not open.
        /// </summary>
        public static string SendTask(TalteViaRpcPendingState state, TalteViaClient ws, ref int taskId, string cmd, string[] args, int millisecondsTimeout)
        {
            if (ws == null || !ws.isConnected)
            {
                return null;
            }
            int id = Interlocked.Increment(ref taskId);
            WsTaskMutex waiter = new WsTaskMutex();
            state.pending[id] = waiter;
            try
            {
                ws.SendAsync(JSON.ToJSON(new WsTaskCmd(id, cmd, args)));
                if (!waiter.m.WaitOne(millisecondsTimeout) || waiter.err)
                {
                    return null;
                }
                return waiter.ret;
            }
            finally
            {
                state.pending.TryRemove(id, out waiter);
            }
        }
    }

    internal static class TalteViaBinaryReply
    {
        /// <summary>
        /// Sends the reply's JSON as one binary frame of UTF-8 bytes.
        /// </summary>
        public static void SendReply(TalteViaClient ws, WsTaskRet ret)
        {
            ws.SendAsync(Encoding.UTF8.GetBytes(JSON.ToJSON(ret)));
        }
    }
}
