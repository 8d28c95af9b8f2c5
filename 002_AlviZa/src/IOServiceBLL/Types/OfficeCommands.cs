/*
 * Lists three document-creation commands, each with a human-readable label in its Description
 * attribute.
 */
using System.ComponentModel;

namespace AlviZa.IOServiceBLL.Types
{
    public enum OfficeCommands
    {
        [Description("Create Document")]
        CreateDocument,

        [Description("Create Presentation")]
        CreatePresentation,

        [Description("Create Spreadsheet")]
        CreateSpreadsheet
    }
}
