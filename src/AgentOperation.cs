/*
 * Holds the state of one update behind a single lock. Callers report steps through Report and Log,
 * then end it with Complete or Fail, which set the final Status. Snapshot copies that state into a
 * dictionary for display.
 */
using System;
using System.Collections.Generic;

namespace TelriTro.Desktop {
    internal sealed class AgentOperation {
        /// <summary>
        /// Every read and write goes through this lock, so a snapshot never mixes old and new
        /// values.
        /// </summary>
        private readonly object gate=new object();
        private readonly List<string> logs=new List<string>();
        private string error;
        private InstallResult result;
        internal string Id{get;private set;}
        internal string Status{get;private set;}
        internal int Progress{get;private set;}
        internal string Message{get;private set;}
        internal bool IsActive{get{lock(gate){return string.Equals(Status,"Running",StringComparison.OrdinalIgnoreCase);}}}
        internal AgentOperation(){Id=Guid.NewGuid().ToString("N");Status="Running";Message="Atualização iniciada.";}
        /// <summary>
        /// Clamps progress to 0..100, so 130 becomes 100 and -5 becomes 0, before it is shown in
        /// the log line.
        /// </summary>
        internal void Report(int progress,string message){lock(gate){Progress=Math.Max(0,Math.Min(100,progress));Message=message??string.Empty;AddLog("["+Progress+"%] "+Message);}}
        internal void Log(string message){lock(gate){AddLog(message);}}
        internal void Complete(InstallResult value){lock(gate){Progress=100;Message="Atualização concluída e serviços validados.";Status="Completed";result=value;AddLog(Message);}}
        /// <summary>
        /// Progress is left unchanged, so a snapshot keeps the percentage reached before the
        /// failure.
        /// </summary>
        internal void Fail(Exception exception){lock(gate){Status="Failed";error=exception==null?"Falha desconhecida.":exception.Message;Message="A atualização falhou; o rollback foi solicitado quando necessário.";AddLog(Message+" "+error);}}
        /// <summary>
        /// The log list is copied, so the caller's copy does not change as later lines are added.
        /// </summary>
        internal Dictionary<string,object> Snapshot(){lock(gate){var data=new Dictionary<string,object>{{"operationId",Id},{"status",Status},{"progress",Progress},{"message",Message},{"logs",new List<string>(logs)}};
            if(!string.IsNullOrEmpty(error))data["error"]=error;if(result!=null){data["apiUrl"]=result.ApiUrl;data["webUrl"]=result.WebUrl;data["agentUrl"]=result.AgentUrl;data["backupPath"]=result.BackupPath;}return data;}}
        /// <summary>
        /// Skips null or empty messages, and once there are more than 200 lines, the oldest ones
        /// are removed first.
        /// </summary>
        private void AddLog(string message){if(string.IsNullOrEmpty(message))return;logs.Add(DateTime.Now.ToString("HH:mm:ss")+" "+message);while(logs.Count>200)logs.RemoveAt(0);}
    }
}
