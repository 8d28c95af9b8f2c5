/*
 * Mounts one virtual drive for a share and checks in advance whether requested drive letters can
 * be used. MountTask.Run performs the mount on a worker thread and reports success, drive letter,
 * share name and server path through MountTaskResultModel. The static CanDriveBeMounted overloads
 * validate letters without touching any drive: the list overload rejects duplicates, checks each
 * letter with the single-letter overload and removes failing letters from the caller's list.
 * MountTaskResult carries a yes/no answer plus a readable message.
 */
using AlviZa.LogServiceBLL;
using AlviZa.MwdServerBLL;
using AlviZa.VirtualDriveBLL;
using AlviZa.VirtualDriveBLL.Types;
using SoldaTo.Client.Windows.Desktop.ElleVio.Task;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SoldaTo.Client.Windows.Desktop.BLL.Window.MainWindow.LogIn
{
    using VirtualDrive = AlviZa.VirtualDriveBLL.VirtualDrive; // 001's namespace BLL.VirtualDrive hides the class
    public class MountTaskResultModel
    {
        public bool Success { get; set; }
        public string DriveLetter { get; set; } = string.Empty;
        public string ShareName { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
    }
    public class MountTask : BaseTask<Task<OperationResult<MountTaskResultModel>>>
    {
        private VirtualDrive _virtualDrive = null;
        private VirtualDriveMountingPoint _virtualDriveMountingPoint = null;

        /// <summary>
        /// Any exception while reading, such as a null drive or mounting point, is swallowed and
        /// yields an empty string; ShareName behaves the same way.
        /// </summary>
        public string DriveLetter
        {
            get
            {
                string driveLetter = string.Empty;
                try
                {
                    driveLetter = _virtualDrive.VirtualDriveMountingPoint.DriveLetter;
                }
                catch { }
                return driveLetter;
            }
        }

        public string ShareName
        {
            get
            {
                string driveLetter = string.Empty;
                try
                {
                    driveLetter = _virtualDrive.VirtualDriveMountingPoint.ShareName;
                }
                catch { }
                return driveLetter;
            }
        }

        public MountTask(VirtualDrive virtualDrive, VirtualDriveMountingPoint virtualDriveMountingPoint)
        {
            _virtualDrive = virtualDrive;
            _virtualDriveMountingPoint = virtualDriveMountingPoint;
        }

        public override async Task<OperationResult<MountTaskResultModel>> Run()
        {

            // The mount call runs on the thread pool so the caller's thread is not held while the
            // drive is created.
            return await Task.Run(() =>
            {
                var result = new OperationResult<MountTaskResultModel>();
                result.Result = new MountTaskResultModel();
                try
                {
                    _virtualDrive.MountVirtualDrive(_virtualDriveMountingPoint);
                    result.Success = true;
                }
                catch (Exception ex)
                {
                    Log.LogException("Mounting Point: " + _virtualDriveMountingPoint.Point);
                    Log.LogException(ex, "");
                    // An "already exists" error is reported as success with a message saying the
                    // drive letter is already being used; any other error fails with the mounting
                    // point and the exception text.
                    if (ex.Message.Contains("Cannot create a file when that file already exists"))
                    {
                        result.Success = true;
                        result.Message = "Mounting Point: " + _virtualDriveMountingPoint.Point + ", Drive Letter: " + _virtualDriveMountingPoint.DriveLetter + " is already being used";

                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "Mounting Point: " + _virtualDriveMountingPoint.Point + Environment.NewLine + "Error: " + ex.Message;
                    }
                }

                // These fields come from _virtualDrive.VirtualDriveMountingPoint rather than the
                // mounting point passed to the constructor, and are filled on both success and
                // failure.
                result.Result.Success = result.Success;
                result.Result.DriveLetter = _virtualDrive.VirtualDriveMountingPoint.DriveLetter;
                result.Result.ShareName = _virtualDrive.VirtualDriveMountingPoint.ShareName;
                result.Result.Path = _virtualDrive.VirtualDriveMountingPoint.ServerSharePath;
                return result;
            });


        }

        /// <summary>
        /// Mutates driveLetters: every letter that fails is removed, so afterwards the list holds
        /// only letters that passed, and CanBeMounted is true when at least one remains.
        /// </summary>
        public static MountTaskResult CanDriveBeMounted(List<string> driveLetters, List<char> usedDriveLetters, MwdShare[] shares)
        {
            MountTaskResult result = new MountTaskResult();

            try
            {
                // Duplicates reject the whole request before any letter is checked: {"E:", "E:",
                // "F:"} has 2 distinct of 3 and fails with "All Drive Letters must be unique!".
                bool isDriveLetterUnique = driveLetters.Distinct().Count() == driveLetters.Count();

                if (isDriveLetterUnique)
                {
                    // Iterating over a ToList copy lets failing letters be removed from
                    // driveLetters inside the loop.
                    foreach (var driveLetter in driveLetters.ToList())
                    {

                        var tmpResult = CanDriveBeMounted(driveLetter, usedDriveLetters);

                        if (!tmpResult.CanBeMounted)
                        {
                            // The header line is added once, before the first failing share.
                            if (result.Message.Length == 0)
                            {
                                result.Message = "The following shares cannot be mapped and will not be available:" + Environment.NewLine;
                            }
                            //what mwdshare is that
                            if (shares != null)
                            {
                                // The failing letter is traced back to its share; a share with
                                // allowed paths lists them joined by ", ", otherwise its SharePath
                                // is used.
                                var sharesMatched = shares.FirstOrDefault(x => x.DriveLetter == driveLetter);
                                string share = string.Empty;
                                if (sharesMatched != null)
                                {
                                    //This always seems to select the new shared folder stuff, so just check for that first!

                                    if (sharesMatched.AllowedPaths != null && sharesMatched.AllowedPaths.Length > 0)
                                        share = string.Join(", ", sharesMatched.AllowedPaths);
                                    else
                                        share = sharesMatched.SharePath;
                                }
                                // Slashes are stripped for display, so "//Docs//" is shown as
                                // "Docs"; a letter with no matching share gives an empty name.
                                share = share.Replace("/", "");

                                result.Message += share + " : " + tmpResult.Message + Environment.NewLine;
                                driveLetters.Remove(driveLetter);
                            }
                            else
                            {
                                result.Message = "Shares can not be mapped, Reason: " + tmpResult.Message;
                                driveLetters.Remove(driveLetter);
                            }

                        }
                    }

                    result.CanBeMounted = driveLetters.Count > 0;
                }
                else
                {
                    result.CanBeMounted = false;
                    result.Message += "All Drive Letters must be unique!";
                }

            }
            catch (Exception ex)
            {
                Log.LogException(ex, "");
                // Any exception discards the partial result and reports failure with the exception
                // message.
                result = new MountTaskResult() { CanBeMounted = false, Message = ex.Message };
            }

            return result;

        }

        /// <summary>
        /// A letter passes only if it has the "X:" form, its first character is not in
        /// usedDriveLetters, and no directory exists at that path. When several checks fail, the
        /// last message set applies: the directory message wins over the format message, which wins
        /// over the in-use message.
        /// </summary>
        public static MountTaskResult CanDriveBeMounted(string driveLetter, List<char> usedDriveLetters)
        {
            MountTaskResult result = new MountTaskResult();

            bool isValidDriveLetterFormat = true;
            bool isDriveLetterUsed = true;
            bool isDriveLetterDirectoryExisting = true;

            isValidDriveLetterFormat = CheckDriveLetter(driveLetter);
            // driveLetter[0] is only read when the format check passed, so an empty string is not
            // indexed.
            isDriveLetterUsed = !isValidDriveLetterFormat || usedDriveLetters.Contains(driveLetter[0]) == false;
            // Like isDriveLetterUsed, this flag is true when the letter is free, here when
            // Directory.Exists finds nothing at the path.
            isDriveLetterDirectoryExisting = System.IO.Directory.Exists(driveLetter) == false;

            result.CanBeMounted = isValidDriveLetterFormat && isDriveLetterUsed && isDriveLetterDirectoryExisting;

            if (!isDriveLetterUsed)
            {
                result.Message = string.Format("Drive letter {0} is already in use.", driveLetter);
            }
            if (!isValidDriveLetterFormat)
            {
                result.Message = string.Format("Incorect drive letter format. {0}", driveLetter);
            }

            if (!isDriveLetterDirectoryExisting)
            {
                result.Message = string.Format("Drive letter {0} is already being used.", driveLetter);
            }

            return result;
        }

        /// <summary>
        /// Accepts exactly two characters, a letter followed by a colon: "E:" passes, while "E",
        /// "EE:" and "1:" fail, as do null and empty strings.
        /// </summary>
        private static bool CheckDriveLetter(string driveLetter)
        {
            bool result = false;

            if (!string.IsNullOrEmpty(driveLetter))
            {
                if (driveLetter.Length == 2 && driveLetter.EndsWith(":"))
                {
                    var firstCharacter = driveLetter[0];
                    if (char.IsLetter(firstCharacter))
                    {
                        result = true;
                    }
                }
            }
            return result;
        }
    }

    public class MountTaskResult
    {
        public bool CanBeMounted { get; set; }
        /// <summary>
        /// Starts empty so the list overload can test its Length and add its header only once.
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }

}
