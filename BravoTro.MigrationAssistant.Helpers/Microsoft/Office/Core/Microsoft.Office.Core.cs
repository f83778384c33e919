/*
 * Declares a minimal COM interop surface for reading Office add-ins, plus the contracts for the
 * UI-automation helper and the popup search. The two Office interfaces are ComImport and
 * TypeIdentifier types, so the runtime treats them as equivalent to the Office types with the same
 * GUIDs, and calls go through their dispatch IDs. The automation interfaces only declare members.
 * The dialog classes call members with these names through their automation helper:
 * SubmitCredentials, SelectAccountAndSubmit and ClickOKSubmitButtonInDialog.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core {
    [Guid("000C033A-0000-0000-C000-000000000046"), TypeIdentifier, DefaultMember("Description")]
    [ComImport]
    public interface COMAddIn : _IMsoDispObj {
        /// <summary>
        /// DispId 0 makes Description the default member, matching the DefaultMember attribute on
        /// the interface.
        /// </summary>
        [DispId(0)]
        string Description { [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(0)] [MethodImpl(MethodImplOptions.InternalCall)] set; }

        [DispId(3)]
        string ProgId { [DispId(3)] [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    [TypeIdentifier, Guid("000C0339-0000-0000-C000-000000000046"), DefaultMember("Item")]
    [ComImport]
    public interface COMAddIns : _IMsoDispObj, IEnumerable {
        /// <summary>
        /// Index is marshaled as a VARIANT, so the key can be of any type the COM collection
        /// accepts.
        /// </summary>
        [DispId(0)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        COMAddIn Item([In, MarshalAs(UnmanagedType.Struct)] ref object Index);
        /// <summary>
        /// Dispatch ID -4 is the standard new-enumerator ID. The custom marshaler wraps the
        /// returned IEnumVARIANT as a .NET IEnumerator so that foreach works over the collection.
        /// </summary>
        [DispId(-4), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        IEnumerator GetEnumerator();
    }

}

namespace BravoTro.MigrationAssistant.Helpers.Automation {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Text;
    using BravoTro.MigrationAssistant.Helpers.Automation.Dialogs;
    using System.Windows.Automation;

    public interface IAutomationHelper
    {
        /// <summary>
        /// Maps a string key to a time. Being a concurrent dictionary, it can be read and written
        /// from several threads.
        /// </summary>
        ConcurrentDictionary<string, DateTime> LongRuningDialogs { get; }
        DateTime LastCaptureDateTime { get; set; }
        /// <summary>
        /// The ref flags let the call report back whether a password dialog was seen and whether an
        /// action failed, alongside its bool result.
        /// </summary>
        bool ClearPopupDialogs(string username, string password, string outlookVersion, bool cancelCredsBox,
            ref bool passwordDialogFound, ref bool actionFailed, bool checkRememberCredentialsCheckBox);
        bool ClickApplicationRun(string applicationName);
        bool ClickNoButtonInDialog(AutomationElement dialog);
        bool ClickOKSubmitButtonInDialog(AutomationElement dialog);
        bool ClickSnoozeButtonInDialog(AutomationElement dialog);
        bool CloseDialog(AutomationElement dialog);
        string ElementsListToString(List<string> list, string title = "List of Elements");
        /// <summary>
        /// Depth defaults to six levels below the element.
        /// </summary>
        List<AutomationElement> FindDescendants(AutomationElement element, PropertyCondition propertyCondition, int depth = 6);
        List<string> GetListOfDialogs();
        List<string> GetListOfDialogs(AutomationElement element, string prefix);
        List<string> GetListOfNewElements();
        List<string> GetListOfNewElements(AutomationElement element, string prefix);
        List<string> InitializeCurrentCollectionOfElements();
        bool IsBlockingDialog(AutomationElement window, out AutomationElement buttonToClick, StringBuilder sb);
        bool IsCredentialsDialog(AutomationElement window, string sUserName, string outlookVersion);
        bool SelectAccountAndSubmit(AutomationElement credentialsDialog, string username, string password, string outlookVersion, bool checkRememberCredentialsCheckBox);
        bool SubmitCredentials(AutomationElement credentialsDialog, string username, string password, string outlookVersion = "", bool checkRememberCredentialsCheckBox = false);
    }
}

namespace  BravoTro.MigrationAssistant.Helpers.Automation{
    using System.Collections.Generic;
    public interface IDialogSearchHelper
    {
        /// <summary>
        /// Takes the credentials to use and yields IDialog instances for the dialogs it finds.
        /// </summary>
        IEnumerable<Dialogs.IDialog> FindAndHandlePopupDialogs(string username, string password);
    }
}
