using AlviZa.HttpClientBLL;
using System;
using System.Web;

namespace AlviZa.SoldaToServerBLL
{
    /// <summary>
    /// Write strategy for Tempest servers above v6.1.1.28
    /// </summary>
    public class Write_6a : Write_6
    {
        /// <summary>
        /// Only the write call changes. The start, end and cancel endpoints and all flags come from
        /// Write_6.
        /// </summary>
        override public String Write()
        {
            return "WriteFile6Async";
        }
    }
}
