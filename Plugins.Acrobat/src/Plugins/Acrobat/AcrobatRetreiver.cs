/*
 * Reports the PDF open in Acrobat as a tracked document. The process is matched by name, ignoring
 * case. GetDocumentInfo reuses its last result while the window title stays the same. Otherwise it
 * asks Acrobat through COM late binding, walking a chain of objects down to a path, and turns that
 * path into a Windows file path. Once the Acrobat application object cannot be created, the
 * retriever stops trying.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

using Finkit.ManicTime.Shared.Logging;

namespace Plugins.Acrobat
{
  [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheByAll)]
  public class AcrobatRetreiver : DocumentRetreiverBase
  {
    /// <summary>
    /// Set only when creating the application object fails. After that, every call returns null for
    /// the life of this instance.
    /// </summary>
    private bool failed;
    private string cachedWindowTitle;
    private DocumentInfo cachedDocumentInfo;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
      return string.Equals(application.ProcessName, Strings.GetString(27671), StringComparison.InvariantCultureIgnoreCase);
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
      if (failed)
        return null;

      // An unchanged title returns the previous result, even when that result is null, so COM is
      // queried only when the title changes.
      if (cachedWindowTitle == application.WindowTitle)
        return cachedDocumentInfo;

      cachedDocumentInfo = GetDocument();
      cachedWindowTitle = application.WindowTitle;

      return cachedDocumentInfo;
    }

    private DocumentInfo GetDocument()
    {
      object acroApp = null;
      object avDoc = null;
      object pdfDoc = null;
      object jsObject = null;
      try
      {
        // Each step reads a property or calls a method on the object returned by the step before
        // it.
        acroApp = Activator.CreateInstance(Type.GetTypeFromProgID(Strings.GetString(27679)));
        avDoc = InvokeMember(acroApp, Strings.GetString(27768), System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod);
        pdfDoc = InvokeMember(avDoc, Strings.GetString(27761), System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod);
        jsObject = InvokeMember(pdfDoc, Strings.GetString(27757), System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod);
        object path = InvokeMember(jsObject, Strings.GetString(27746), System.Reflection.BindingFlags.GetProperty);

        if (path != null)
        {
          string fullPath = path.ToString();
          // Paths that lack the prefix return null. For "/C/a/b.pdf", the result is "C", then a
          // table string, then "/a/b.pdf", and then the forward slashes become backslashes.
          if (fullPath.StartsWith(Strings.GetString(27723)))
          {
            fullPath = fullPath.Substring(1, 1) + Strings.GetString(27721) + fullPath.Substring(2);
            fullPath = fullPath.Replace('/', '\\');
            return new DocumentInfo()
            {
              DocumentGroupName = System.IO.Path.GetFileName(fullPath),
              DocumentName = fullPath,
              DocumentType = Strings.GetString(27735)
            };
          }
        }
      }
      catch (Exception ex)
      {
        ApplicationLog.WriteError(ex);
        // Errors after the application object exists are only logged, so a later title change
        // tries again.
        failed = acroApp == null;
      }
      finally
      {
        // Releases run in reverse order of acquisition. They also run when the try block returns
        // early.
        if (jsObject != null)
          Marshal.ReleaseComObject(jsObject);
        if (pdfDoc != null)
          Marshal.ReleaseComObject(pdfDoc);
        if (avDoc != null)
          Marshal.ReleaseComObject(avDoc);
        if (acroApp != null)
          Marshal.ReleaseComObject(acroApp);
      }

      return null;
    }

    /// <summary>
    /// Binds by name against the object's runtime type, using the default binder.
    /// </summary>
    private static object InvokeMember(object obj, string member, System.Reflection.BindingFlags flags, params object[] arguments)
    {
      return obj.GetType().InvokeMember(member, flags, null, obj, arguments);
    }
  }
}
