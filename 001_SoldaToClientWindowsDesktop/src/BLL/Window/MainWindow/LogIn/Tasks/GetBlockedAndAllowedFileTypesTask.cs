/*
 * Fetches the blocked and allowed file-type lists and returns them as arrays. Both requests are
 * started before either is awaited, so they overlap. A null or empty reply becomes an empty array,
 * never null.
 */
using AlviZa.MwdServerBLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn.Tasks
{
    public class GetBlockedAndAllowedFileTypesTask : BaseTask<Task<Tuple<string[],string[]>>>
    {
        private MwdServer _server = null; 
        public GetBlockedAndAllowedFileTypesTask(MwdServer server)
        {
            _server = server;
        }
        public override async Task<Tuple<string[], string[]>> Run()
        {
            Task<string[]> getBlockedFileTypesTask = _server.GetBlockedFileTypesList();
            Task<string[]> getAllowedFileTypesTask = _server.GetAllowedFileTypesList();

            await Task.WhenAll(getBlockedFileTypesTask, getAllowedFileTypesTask);

            var blockedFileTypes = new List<string>();
            if (getBlockedFileTypesTask.Result != null && getBlockedFileTypesTask.Result.Length > 0)
            {
                blockedFileTypes.AddRange(getBlockedFileTypesTask.Result);
            }

            var allowedFileTypes = new List<string>();
            if (getAllowedFileTypesTask.Result != null && getAllowedFileTypesTask.Result.Length > 0)
            {
                allowedFileTypes.AddRange(getAllowedFileTypesTask.Result);
            }

            // The tuple order is the reverse of the fetch order: Item1 holds the allowed types and
            // Item2 the blocked types.
            return new Tuple<string[], string[]>(allowedFileTypes.ToArray(), blockedFileTypes.ToArray());
        }
    }
}
