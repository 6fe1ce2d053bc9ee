using System;
using System.Threading;

namespace BakinPlayerWrapper {
    /// <summary>
    /// Holds the fields of both a command and a reply, so either WsTaskCmd or WsTaskRet can be
    /// built from it by copying.
    /// </summary>
    class WsTaskAll {
        public int id;
        public int type;
        public bool error;
        public string ret;
        public string[] args;
        public string cmd;
    }

    class WsTaskCmd {
        public int id;
        public int type;
        public string[] args;
        public string cmd;

        public WsTaskCmd() { }

        public WsTaskCmd(WsTaskAll task) {
            id = task.id;
            // Copies the array reference, so this command and the source task share one args
            // array.
            args = task.args;
            cmd = task.cmd;
            type = task.type;
        }

        public WsTaskCmd(int id, string cmd, string[] args) {
            // A command built this way is always tagged TYPE_CMD, whatever the caller passes.
            type = (int)WsTaskType.TYPE_CMD;
            this.id = id;
            this.cmd = cmd;
            this.args = args;
        }
    }

    class WsTaskRet {
        public int id;
        public int type;
        public bool error;
        public string ret;

        public WsTaskRet() { }
        public WsTaskRet(WsTaskAll task) {
            id = task.id;
            // Type is copied as-is rather than derived from error, so the two may disagree.
            ret = task.ret;
            error = task.error;
            type = task.type;
        }

        public WsTaskRet(int id, string ret, bool error=false) {
            // For example, error=true gives TYPE_RET_ERROR and false gives TYPE_RET, keeping type
            // and error in step.
            type = error ? (int)WsTaskType.TYPE_RET_ERROR : (int)WsTaskType.TYPE_RET;
            this.id = id;
            this.ret = ret;
            this.error = error;
        }
    }

    public class WsTaskMutex
    {
        /// <summary>
        /// Starts unsignaled, so a waiter blocks until Set; the event then resets after releasing a
        /// single waiter.
        /// </summary>
        public AutoResetEvent m = new AutoResetEvent(false);
        public Exception ex;
        public string ret;
        public bool err;
    }
}
