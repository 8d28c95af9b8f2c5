/*
 * Lists the top level of the server's file tree by asking for the children of the empty path and
 * hands the server's OperationResult back unchanged; LogInTask reads its Success flag, entry count
 * and entry names to decide which shares exist.
 */
using AlviZa.MwdServerBLL;
using AlviZa.SoldaToServerBLL.DTO;
using SoldaTo.Client.Windows.Desktop.Models;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class GetRootFolderTask : BaseTask<Task<OperationResult<List<FileSystemInfoEx>>>>
    {
        private MwdServer _server = null;

        public GetRootFolderTask(MwdServer server)
        {
            _server = server;
        }

        public override async Task<OperationResult<List<FileSystemInfoEx>>> Run()
        {

            var request = await _server.FolderGetChildren("");
            return request;
        }
    }
}
