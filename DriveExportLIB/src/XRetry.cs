/*
 * Runs an action until it succeeds, sleeping sleepTime ms after each failure and rethrowing once
 * retries run out, or at once for listed exception types.
 */
using System;
using System.Linq;
using System.Threading;

namespace DriveExportLIB
{
    public class XRetry
    {
        public static void Exec(Action act, int maxRetry = 10, int sleepTime = 100, Type[] exitNowExceptionTypeList = null)
        {
            int retryNum = 0;
            while (true)
            {
                retryNum++;
                try
                {
                    act.Invoke();
                    break;
                }
                catch (System.Exception ex)
                {
                    // Matching uses the exact runtime type, so subclasses of a listed type are
                    // still retried.
                    if (exitNowExceptionTypeList != null && exitNowExceptionTypeList.Contains(ex.GetType()))
                    {
                        throw;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(sleepTime);
                        // With maxRetry 10 the action runs up to 11 times, and the last failure
                        // still sleeps before rethrowing.
                        if (retryNum > maxRetry)
                        {
                            throw;
                        }
                    }
                }
            }
        }
    }
}
