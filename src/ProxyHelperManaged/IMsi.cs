using System;

namespace ProxyHelperManaged
{
    /// <summary>
    /// What the product's helpers need from the program that hosts them: properties, logging and
    /// dialogs. An installer implements it over its session; other tools over their log.
    /// </summary>
    public interface IMsi
    {
        string FormatString(string LineToWrite);
        uint GetInstallDiagnosticValue(string Name, uint DefaultValue);
        string GetProperty(string PropertyName, bool Format = false);
        void Log(Exception exc);
        void Log(string Format, params object[] Arguments);
        void ReportDiagnostic(string Caption, string MessageFmt, params object[] Arguments);
        bool SetProperty(string PropertyName, string PropertyValue);
        uint ShowErrorDialog(MessageBoxFlags MBFlags, string Format, params object[] Arguments);
    }

    /// <summary>
    /// The buttons and icon of an error dialog, as the Windows message box takes them.
    /// </summary>
    [Flags]
    public enum MessageBoxFlags : uint
    {
        MB_OK = 0x0,
        MB_OKCANCEL = 0x1,
        MB_YESNO = 0x4,
        MB_ICONERROR = 0x10,
        MB_ICONWARNING = 0x30
    }
}
