using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.Logging;

namespace Sofa.Core.UI
{
    public enum ResultStatus
    {
        Ok = 0,
        Info = 1,
        Skipped = 2,
        Warning = 3,
        Error = 4,
        Failed = Error,
    }

    /// <summary>One result line of a job.</summary>
    public sealed class JobLine
    {
        public JobLine(ResultStatus status, string item, string message)
        {
            Status = status;
            Item = item ?? "";
            Message = message ?? "";
        }

        public ResultStatus Status { get; }
        public string Item { get; }
        public string Message { get; }

        /// <summary>"Job.Status.*" text (Failed is Error).</summary>
        public static string StatusText(ResultStatus s)
        {
            switch (s)
            {
                case ResultStatus.Ok: return L.T("Job.Status.Ok");
                case ResultStatus.Info: return L.T("Job.Status.Info");
                case ResultStatus.Skipped: return L.T("Job.Status.Skipped");
                case ResultStatus.Warning: return L.T("Job.Status.Warning");
                default: return L.T("Job.Status.Error");
            }
        }
    }

    /// <summary>
    /// Progress and results of a job: what it is doing (<see cref="StepName"/>, <see cref="SetCurrent"/>, <see cref="Step"/>
    /// of <see cref="Total"/>), a result line per item, and cancellation (<see cref="Check"/> throws once cancel was asked).
    /// Works without a window; <see cref="JobRunner"/> shows it.
    /// </summary>
    public sealed class JobContext
    {
        private readonly object _gate = new object();
        private readonly List<JobLine> _lines = new List<JobLine>();
        private volatile bool _cancel;

        /// <summary>Called on every change; <see cref="JobRunner"/> refreshes its window here.</summary>
        internal Action Changed;

        public int Total { get; set; }
        public int Done { get; private set; }
        public string StepName { get; set; }
        public string Current { get; private set; }
        public bool CancelRequested => _cancel;

        public IReadOnlyList<JobLine> Lines { get { lock (_gate) return _lines.ToArray(); } }

        /// <summary>Asks the job to stop at its next <see cref="Check"/>.</summary>
        public void Cancel() => _cancel = true;

        /// <summary>Throws <see cref="OperationCanceledException"/> when cancel was asked.</summary>
        public void Check()
        {
            Changed?.Invoke();
            if (_cancel) throw new OperationCanceledException();
        }

        public void SetCurrent(string text)
        {
            Current = text;
            Changed?.Invoke();
        }

        /// <summary>One item done; <paramref name="note"/>, when given, becomes the current text.</summary>
        public void Step(string note = null)
        {
            Done++;
            if (note != null) Current = note;
            Changed?.Invoke();
        }

        public void Ok(string item, string message) => Add(ResultStatus.Ok, item, message);
        public void Warn(string item, string message) => Add(ResultStatus.Warning, item, message);
        public void Error(string item, string message) => Add(ResultStatus.Error, item, message);

        public void Error(string item, Exception ex)
        {
            Log.Error(item, ex);
            Add(ResultStatus.Error, item, ex?.GetBaseException().Message);
        }

        public void Skip(string item, string reason) => Add(ResultStatus.Skipped, item, reason);
        public void Info(string message) => Add(ResultStatus.Info, "", message);

        public int Count(ResultStatus s)
        {
            lock (_gate) return _lines.Count(l => l.Status == s);
        }

        /// <summary>Writes the result lines to an .xlsx file: the title, then status, item and message per line.</summary>
        public void ExportReport(string xlsxPath, string title)
        {
            var book = new XlsxWriter();
            XlsxSheet sh = book.AddSheet(string.IsNullOrWhiteSpace(title) ? "Report" : title);
            sh.AppendRow(new object[] { title, DateTime.Now }, XlsxStyle.Bold);
            sh.Header(L.T("Common.Status"), L.T("Job.Item"), L.T("Job.Message"));
            foreach (JobLine l in Lines)
                sh.AppendRow(JobLine.StatusText(l.Status), l.Item, l.Message);
            sh.FreezeHeader = true;
            sh.AutoFilter = true;
            sh.AutoFit(80);
            book.Save(xlsxPath);
        }

        private void Add(ResultStatus status, string item, string message)
        {
            lock (_gate) _lines.Add(new JobLine(status, item, message));
            Changed?.Invoke();
        }
    }
}
