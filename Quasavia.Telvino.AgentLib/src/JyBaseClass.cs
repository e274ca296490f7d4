/*
 * Runs PowerShell from managed code and hands back either the joined text output or the first
 * result object that has a "code" property. RunScript pipes script text through Out-String; the
 * executeCommand variants can import a module first, and they return null when no object has that
 * property. Each call builds and releases its own runspace, so calls share no PowerShell state. A
 * worker task repeatedly shuts down or restarts the machine, and a WCF parameter inspector tags
 * each call with a Guid and logs return values.
 */
using System;
using System.ServiceModel;
using Quasavia.Telvino.ServiceContract;
using System.Management.Automation;
using System.IO;
using System.Collections.ObjectModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Diagnostics;
using System.Management.Automation.Runspaces;



namespace Quasavia.Telvino.AgentLib
{
  /// <summary>
  /// Subclasses must supply getClassName; the script helpers use no instance state.
  /// </summary>
  public abstract class JyBaseClass
  {

    public abstract string getClassName();

    public string RunScript(string scriptText)
    {
      // create Powershell runspace

      Runspace runspace = RunspaceFactory.CreateRunspace();

      // open it

      runspace.Open();

      // create a pipeline and feed it the script text

      Pipeline pipeline = runspace.CreatePipeline();

      pipeline.Commands.AddScript(scriptText);

      // Out-String turns results into console-style text before the loop below reads them.
      pipeline.Commands.Add("Out-String");

      // execute the script

      Collection<PSObject> results;
      // The runspace is closed even when Invoke throws, and the exception still reaches the
      // caller.
      try
      {
        results = pipeline.Invoke();
      }
      finally
      {
        // close the runspace

        runspace.Close();
      }

      // convert the script result into a single string

      System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

      foreach (PSObject obj in results)
      {

        // Out-String output can already span several lines, so each result keeps its layout plus
        // one trailing newline.
        stringBuilder.AppendLine(obj.ToString());

      }

      return stringBuilder.ToString();

    }

    public PSObject executeCommand1(string funName, CmdParas paralist)
    {
      /*加载模块*/
      InitialSessionState iss = InitialSessionState.CreateDefault();
      // Importing the module into the session state makes its cmdlets available as soon as the
      // runspace opens.
      iss.ImportPSModule(new String[] {@"FailoverClusters"});
      using (Runspace runspace = RunspaceFactory.CreateRunspace(iss))
      {
        runspace.Open();
        RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);

        Collection<PSObject> nullResult = scriptInvoker.Invoke("...");

        // Only the first object with a "code" property is returned, and any objects before it are
        // dropped.
        foreach (PSObject obj in nullResult)
        {
          if (obj.Properties.Match("code").Count > 0)
          {
            return obj;
          }
        }
      }
      return null;
    }

    public PSObject executeCommand(string strPSModule, string cmd)
    {
      /*加载模块*/
      InitialSessionState iss = InitialSessionState.CreateDefault();
      iss.ImportPSModule(new String[] {strPSModule});
      using (Runspace runspace = RunspaceFactory.CreateRunspace(iss))
      {
        runspace.Open();
        RunspaceInvoke scriptInvoker = new RunspaceInvoke(runspace);

        // cmd runs as script text, so it may carry arguments and pipes.
        Collection<PSObject> result = scriptInvoker.Invoke(cmd);
        foreach (PSObject obj in result)
        {
          if (obj.Properties.Match("code").Count > 0)
          {
            return obj;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Each paralist entry becomes a named parameter; key "Name" with value "x" gives -Name x.
    /// </summary>
    public PSObject executeCommand(string funName, CmdParas paralist)
    {
      // An exception is traced and turned into null, the same value as "no match".
      try
      {
        using (PowerShell ps = PowerShell.Create())
        {
          ps.AddCommand(funName);
          foreach (string key in paralist.Keys)
          {
            ps.AddParameter(key, paralist[key]);
          }
          foreach (PSObject invokeResult in ps.Invoke())
          {
            if (invokeResult.Properties.Match("code").Count > 0)
            {
              return invokeResult;
            }
          }
        }
      }
      catch (Exception e)
      {
        Trace.TraceError("executeCommand Error{0}", e.Message);
      }
      return null;
    }
      



    public PSObject executeCommand_test(string funName, CmdParas paralist)
    {

      RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();

      Runspace runSpace = RunspaceFactory.CreateRunspace(runspaceConfiguration); //可以创建一个本地运行空间(Local Machine Runspace)
      runSpace.Open();

      Pipeline pipeLine = runSpace.CreatePipeline();
      string prefix = @"Import-Module FailoverClusters" + "\r\n";
      // The import runs in its own pipeline first, so funName resolves in the same runspace
      // afterwards.
      pipeLine.Commands.AddScript(prefix);

      Collection<PSObject> results;
      try
      {
        results = pipeLine.Invoke();
        using (Pipeline pipeLine_Cmdlets = runSpace.CreatePipeline())
        {
          Command myCommand = new Command(funName);
          foreach (String key in paralist.Keys)
          {
            myCommand.Parameters.Add(key, paralist[key]);
          }
          pipeLine_Cmdlets.Commands.Add(myCommand);
          results = pipeLine_Cmdlets.Invoke();
        }

        // convert the script result into a single string 
        // 处理脚本输出的结果
        foreach (PSObject obj in results)
        {
          if (obj.Properties.Match("code").Count > 0)
          {
            return obj;
          }
        }
      }
      catch (Exception e)
      {
        throw e;
      }
      finally
      {
        // Disposing in finally frees the runspace on every path, including the early return.
        runSpace.Dispose();
      }
      return null;
    }
  }

  /*工作线程类*/
  public class ShutdownTask : WorkTask
  {
    /// <summary>
    /// true restarts on each pass; false shuts down.
    /// </summary>
    public bool Restart = false;

    /*处理函数*/
    public override void Go(object me)
    {
      while (true)
      {
        Helper.TakeABreak(11000, 400);
        if (Restart)
        {
          Helper.RestartComputer(false);
        }
        else
        {
          Helper.ShutdownComputer(false);
        }
      }
    }

    /// <summary>
    /// Always reports that the task should run.
    /// </summary>
    public override bool WillRun()
    {
      return true;
    }
  }


  public class ServiceParameterInspector: JyBaseClass,IParameterInspector
  {
    static string ignoredOperations = "ipaddress,etAllStatus,isHostAvailable";
    static Log logger = Log.GetLogger( "AgentLib.ServiceParameterInspector" );

    public override string getClassName()
    {
      return "    ****";
    }
      
    public void AfterCall( string operationName, object[] outputs, object returnValue, object correlationState )
    {
      Guid id = (Guid)correlationState;
      // Contains does a substring test on the joined string, so any name that appears in it, such
      // as "isHostAvailable", is not logged.
      if( !ignoredOperations.Contains( operationName ) )
      {
        logger.Info( "\t\t\t\treturn {0}", returnValue );
      }
    }
  
    /// <summary>
    /// WCF hands the object returned here to AfterCall as correlationState.
    /// </summary>
    public object BeforeCall( string operationName, object[] inputs )
    {
      // 一定要返回非空对象; 如果想中断方法或继续操作，可以使用correlationState 参数的返回值
      Guid id = Guid.NewGuid();                // value returned is the Guid
      return id;

    }


  }//类
}//命名空间
