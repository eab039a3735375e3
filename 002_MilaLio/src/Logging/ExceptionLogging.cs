using System;
using System.Diagnostics;
using CSBeHereEFModel;

namespace MilaLio.Logging
{
    public static class ExceptionLogging
    {
        /// <summary>
        /// Stores the exception in its own context and returns the stored row.
        /// </summary>
        public static exceptionlog SaveToDb(Exception ex)
        {
            using (var ctx = new CsbehereDbContext())
            {
                var log = ctx.exceptionlogs.Add(new exceptionlog { time = DateTime.Now, message = ex.Message, detail = ex.ToString() });
                ctx.SaveChanges();
                return log;
            }
        }

        /// <summary>
        /// Traces an exception that was dealt with; with savetodb also stores it, and a failure to
        /// store is only traced.
        /// </summary>
        public static void LogHandledException(Exception ex, bool savetodb)
        {
            Trace.TraceError(ex.ToString());
            if (!savetodb)
                return;
            try
            {
                SaveToDb(ex);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }
    }
}
