/*
 * Base for background tasks. Work records that Go was called, runs the subclass's Go and logs the
 * resulting GoResult, while WillRun lets callers skip a task.
 */
using System;
using System.Xml.Serialization;

namespace Quasavia.Telvino.AgentLib
{
      [Serializable]
      public abstract class WorkTask
      {
            [XmlAttribute]
            public WorkTaskStatus GoResult;
            [XmlIgnore]
            public bool LogWork = true;
            public static Log logger = Log.GetLogger("AgentLib.WorkTask");

            protected WorkTask()
            {

            }

            public virtual void Work(object me)
            {

                  string line = GetType().Name + ".Work()";
                  try
                  {
                        // GoCalled remains when Go throws or returns without setting a result.
                        GoResult = WorkTaskStatus.GoCalled;
                        Go(me);
                        if (LogWork)
                        {
                              line = line + "=" + GoResult;
                            
                              // A successful run of a type named PingerTask is not logged.
                              if (line != "PingerTask.Work()=Success")
                              {
                                  logger.Info(line);
                              }
                        }
                  }
                  catch (Exception ex)
                  {
                        Helper.LogError(line + "=" + WorkTaskStatus.UnhandledException + ". Last known was " + GoResult, ex);
                  }
            }


            public abstract void Go(object me);

            public abstract bool WillRun();

           
      }
}
