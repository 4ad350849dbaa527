/*
 * HTTP service identified as 'analytics' that lets an administrator upload or remove analytic
 * packages, and that routes configuration calls and analytic events. Uploaded files are copied
 * into the model store's temp folder and handed to the manager. After a successful add or remove,
 * outside the emulator, a delayed reboot follows so the manager's InitializeDatabase applies its
 * markers on restart. Parameter actions gather every 'analytic' component of a request into one
 * transaction, and two rule-engine topics are forwarded to HTTP clients.
 */
using Ion.Framework;
using Ion.Framework.Core;
using Ion.Framework.Http;
using Ion.Framework.Logging;
using Ion.Services.Analytics.Common;
using Ion.Services.Core;
using Ion.Services.Web;
using Ion.Services.Web.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace Ion.Services.Analytics
{
  [Description("Http Analytic Service")]
  [DisplayName("Http Analytic Service")]
  [ServiceIdentifier("analytics")]
  public class HttpAnalyticService: HttpService
  {
    private ILogger m_Logger = IonLogger.GetInstance();
    private string m_PrivateAnalyticStore;
    private IAnalyticManager m_AnalyticManager;

    public HttpAnalyticService()
    {
      // Resolved once at construction; the cast yields null when the result is not an
      // IAnalyticManager, a case IsConfigurationComponentSupported and ProcessEventRegistration
      // check for.
      m_AnalyticManager = ServiceManager.GetInstance().GetService("AnalyticManagerService") as IAnalyticManager;
      VTable.Add("addpackage", new Func<HttpContext, HttpRequestArgs, string>(AddPackage));
      VTable.Add("removepackage", new Func<HttpContext, HttpRequestArgs, string>(RemovePackage));
    }
    /// <summary>
    /// Requires the administrator role and an 'id' argument. The id is upper-cased before it is
    /// combined with the store path. A missing folder or a false result from the manager is
    /// reported as E_INVALID_PACKAGE with a forbidden status, and every exception is logged and
    /// rethrown unchanged.
    /// </summary>
    public string RemovePackage(HttpContext context, HttpRequestArgs args)
    {
      try
      {
        ValidateSecurity(args, IonRole.Administrator);
        ValidateToken("id", args);
        SetAnalyticPrivateStore();
        string id = args["id"].ToUpper();
        string path = Path.Combine(m_PrivateAnalyticStore,id);
        if (!Directory.Exists(path))
          throw new IonException("E_INVALID_PACKAGE", HttpStatusCodes.ClientErrorForbidden);
        if (!m_AnalyticManager.RemovePackage(m_PrivateAnalyticStore, id))
          throw new IonException("E_INVALID_PACKAGE", HttpStatusCodes.ClientErrorForbidden);
      }
      catch(Exception ex)
      {
        m_Logger.Log(TraceModule.IONANALYTIC, "E_INVALID_PACKAGE", ex);
        throw;
      }
      // Reached only on success; the reboot lets InitializeDatabase delete the folder marked for
      // removal.
      if (!ConfigurationSettings.GetInstance().IsEmulator)
        SystemReboot.DelayedReboot(2000);
      return String.Empty;
    }
    /// <summary>
    /// Requires the administrator role and installs each uploaded file in turn. A request with no
    /// files skips the loop but still reaches the reboot below.
    /// </summary>
    public string AddPackage(HttpContext context, HttpRequestArgs args)
    {
      try
      {
        ValidateSecurity(args, IonRole.Administrator);
        SetAnalyticPrivateStore();
        HttpForm form = context.Request.Form;
        string[] fileFields = form.GetFiles();
        if (fileFields != null && fileFields.Length > 0)
        {
          foreach (string fileField in fileFields)
          {
            using (HttpFile file = form.GetFile(fileField))
            {
              // CopyTo returns the path of the copy, which is the zip the manager then unpacks
              // into the same temp folder.
              string source = file.CopyTo(Path.Combine(m_PrivateAnalyticStore, "temp"));
              if (!m_AnalyticManager.AddPackage(source))
                  throw new IonException("E_INVALID_LICENSE", HttpStatusCodes.ClientErrorForbidden);
            }
          }
        }
      }
      catch (Exception ex)
      {
        m_Logger.Log(TraceModule.IONANALYTIC, "E_INVALID_LICENSE", ex);
        throw;
      }
      if (!ConfigurationSettings.GetInstance().IsEmulator)
        SystemReboot.DelayedReboot(2000);
      return String.Empty;
    }
    /// <summary>
    /// Only the 'analytic' name, compared case-insensitively, is reported unsupported, and only
    /// when no manager was found.
    /// </summary>
    public override bool IsConfigurationComponentSupported(string name)
    {
      if (String.Compare(name, "analytic", true) == 0 && m_AnalyticManager == null)
        return false;
      return true;
    }
    public override string ParamList(HttpContext context, HttpRequestArgs args)
    {
      return Execute(context, args, HttpConfigurationTargetConstants.ParamList);
    }
    public override string SetParams(HttpContext context, HttpRequestArgs args)
    {
      return Execute(context, args, HttpConfigurationTargetConstants.SetParams);
    }
    public override string ReloadParams(HttpContext context, HttpRequestArgs args)
    {
     return Execute(context, args, HttpConfigurationTargetConstants.ReloadParams);
    }
    public override string SaveParams(HttpContext context, HttpRequestArgs args)
    {
      return Execute(context, args, HttpConfigurationTargetConstants.SaveParams);
    }
    /// <summary>
    /// Attaches or detaches the shared generic handler on the manager's event; with no manager it
    /// does nothing.
    /// </summary>
    public override void ProcessEventRegistration(bool register)
    {
      if (m_AnalyticManager!= null)
      {
        if(register)
          m_AnalyticManager.OnEventFired += m_GenericEventHandler;
        else
          m_AnalyticManager.OnEventFired -= m_GenericEventHandler;
      }
    }
    /// <summary>
    /// Only the cell-motion and object-detection topics, compared case-insensitively, are
    /// forwarded, each with its own HTTP event constant; other topics are dropped.
    /// </summary>
    public override void OnEventFired(string sender, string topic, EventArgs e)
    {
      if (String.Compare(topic, "tns1:RuleEngine/CellMotionDetector/Motion", true) == 0)
        HttpEventManager.GetInstance().SendEvent(topic, HttpConstants.HttpAnalyticMotionEvent, null, e);
      else if (String.Compare(topic, "tns1:RuleEngine/ObjectDetection/Object", true) == 0)
          HttpEventManager.GetInstance().SendEvent(topic, HttpConstants.HttpAnalyticObjectDetectionEvent, null, e);
    }
    /// <summary>
    /// Stores the model store path in m_PrivateAnalyticStore and makes sure its temp folder exists;
    /// both package handlers call it before using either.
    /// </summary>
    private void SetAnalyticPrivateStore()
    {
      DirectoryInfo dir = EnvironmentInfo.GetPrivateDataStoreDirectory(SystemConstants.AiModelStore, true);
      m_PrivateAnalyticStore = dir.FullName;
      string tempFolder = Path.Combine(m_PrivateAnalyticStore, "temp");
      if (!Directory.Exists(tempFolder))
        Directory.CreateDirectory(tempFolder);
    }
    private string Execute( HttpContext context, HttpRequestArgs args, string action)
    {
      StringBuilder output = new StringBuilder();
      output.Append(ExecuteForAnalytic(context, args, action));
      return output.ToString();
    }
    /// <summary>
    /// Each component whose name starts with 'analytic' (case-insensitive, invariant culture) is
    /// enlisted in one transaction created on the first match. When none match, the action returns
    /// an empty string without doing anything.
    /// </summary>
    private string ExecuteForAnalytic(HttpContext context, HttpRequestArgs args, string action)
    {
      List<HttpComponent> list = args.HttpComponentList;
      HttpTransaction httpTransaction = null;
      foreach (HttpComponent httpComponent in list)
      {
        if (httpComponent.Name.StartsWith("analytic", true, CultureInfo.InvariantCulture))
        {
          ValidateService(m_AnalyticManager);
          if (httpTransaction == null)
            httpTransaction = new HttpTransaction(args);
          httpTransaction.Enlist(httpComponent);
        }
      }
      if (httpTransaction != null)
        return ExecuteTransactionalConfigurationAction(httpTransaction, action, m_AnalyticManager);
      return string.Empty;
    }
  }
}
