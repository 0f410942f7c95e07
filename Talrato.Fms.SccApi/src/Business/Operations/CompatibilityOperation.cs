/*
 * Handles a controller unit's check-in by its MAC address and decides what follow-up work to start
 * for it. GetSccData finds or creates the unit record, rebuilds its pending update list, records
 * enter or exit state changes and saves, then picks a reply marker. Firmware pushes and settings
 * updates run on background tasks. Each background task opens its own database context and starts
 * an external tool whose arguments are built by SplitArguments. The shared `db` context is used
 * only on the request path, by GetSccData, IsTcpSupported and CanPushFirmware.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Talrato.Fms.SccApi.Business.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UpdateType = Talrato.Fms.Data.Utils.Enums.UpdateType;

namespace Talrato.Fms.SccApi.Business.Operations
{
    /// <summary>
    /// One instance serves one request. The constructor stores the request-scoped context and
    /// settings, and loads the CA certificate from the working directory.
    /// </summary>
    public class CompatibilityOperation
    {
        /// <summary>
        /// Request-scoped context. PushFirmware and UpdateSccUsingPython never touch it, because
        /// they run after GetSccData has returned.
        /// </summary>
        SccContext db;
        NetBurnerSettings NetBurnerSettings;
        UpdateSccPythonSettings UpdateSccPythonSettings;
        private const string DefaultUsername = "sysop";
        private const string DefaultPassword = "<DEFAULT_SCC_PASSWORD>";
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Loaded at construction. If "SCC-CA.pem" cannot be read, constructing the operation
        /// throws.
        /// </summary>
        private X509Certificate2 certificate = new X509Certificate2("SCC-CA.pem");

        public CompatibilityOperation(SccContext context, NetBurnerSettings netBurnerSettings, UpdateSccPythonSettings updateSccPythonSettings, Microsoft.Extensions.Logging.ILogger logger)
        {
            db = context;
            NetBurnerSettings = netBurnerSettings;
            _logger = logger;
            UpdateSccPythonSettings = updateSccPythonSettings;
        }

        /// <summary>
        /// Returns one of the markers "&lt;!--nodata--&gt;", "&lt;!--firmware--&gt;" or
        /// "&lt;!--newdata--&gt;" with Success true. On a missing codec, an unregistered unit or an
        /// exception, it puts a message in ReturnObject and does not set Success here. Saving
        /// happens before any background work is started, so those tasks read committed rows.
        /// </summary>
        public Result<string> GetSccData(string ip, string mac, string version, string type, string mode, bool noupdate, string csysname)
        {
            Result<string> result = new Result<string>();
            try
            {
                // The codec type must already exist. An unknown type returns before any unit
                // record is created or changed.
                Codec codec = db.Codec.FirstOrDefault(e => e.Type.Equals(type));
                if (codec == null)
                {
                    result.ReturnObject = "Codec of type " + type + " could not be found";
                    _logger.LogError("Codec of type " + type + " could not be found");
                    return result;
                }

                // Units are keyed by MAC address, not IP. The update list is loaded eagerly so the
                // branches below can edit it in place.
                Scc scc = db.Scc
                    .Include(e => e.SccUpdate)
                    .FirstOrDefault(e => e.MacAddress.Equals(mac));
                // For a new unit, the name uses the MAC from index 9 onward: "00:11:22:33:44:55"
                // gives "SCC 33:44:55". A MAC shorter than 9 characters throws, and the outer
                // catch returns the message.
                if (scc == null)
                {
                    _logger.LogInformation("Adding a new SCC...");
                    // It does not exist in the database. Treat as new.

                    scc = new Scc()
                    {
                        Id = Guid.NewGuid(),
                        RegionId = Guid.Empty,
                        Updated = false,
                        LastStateChangeTime = DateTime.UtcNow,
                        FirmwareVersion = version,
                        Username = DefaultUsername, // Default username on SCC
                        Password = Crypto.Encrypt(DefaultPassword), // Default password on SCC
                        State = 0,
                        MacAddress = mac,
                        IpAddress = ip,
                        CodecId = codec.Id,
                        IsRegistered = false,
                        Version = 1,
                        Name = "SCC " + mac.Substring(9),
                        CodecSystemName = csysname,
                        AssignedFirmwareVersion = ""
                    };

                    // Create the basic updates...
                    scc.SccUpdate = new List<SccUpdate>();

                    // 1. Settings update will always be first
                    scc.SccUpdate.Add(new SccUpdate(UpdateType.SccPassword, -1));

                    // 2. Add passwords to the list of updates
                    List<CodecSetting> codecSettings = db.CodecSetting.Where(e => e.CodecId == scc.CodecId && e.IsPassword).ToList();
                    // Queues one CodecSetting update per password setting of this codec that has
                    // non-deleted data for the unit's region. At this point that is the region
                    // just assigned above.
                    foreach (CodecSetting codecSetting in codecSettings)
                    {
                        if (db.CodecData.Any(e => e.CodecSettingId == codecSetting.Id && e.RegionId == scc.RegionId && !e.Deleted))
                        {
                            scc.SccUpdate.Add(new SccUpdate(UpdateType.CodecSetting, codecSetting.Id));
                        }
                    }

                    // Added to the context only, so the row is written by the single SaveChanges
                    // below together with any state change.
                    db.Scc.Add(scc);

                }
                else
                {
                    // Node exists, but was deleted. Re-add to the database...
                    if (scc.Deleted)
                    {
                        // A deleted unit is reset to the same starting state as a new one:
                        // unassigned region, unregistered, no firmware assignment and a fresh
                        // update list. Its Id and state history are kept.
                        _logger.LogInformation("Adding a previously deleted SCC...");
                        scc.RegionId = Guid.Empty;
                        scc.Deleted = false;
                        scc.IsRegistered = false;
                        scc.Updated = false;
                        scc.AssignedFirmwareVersion = "";

                        // The old updates are cleared from the tracked collection before it is
                        // replaced, so the rebuilt list starts from only the password entries.
                        scc.SccUpdate.Clear();
                        scc.SccUpdate = new List<SccUpdate>();

                        // 1. Settings update will always be first
                        scc.SccUpdate.Add(new SccUpdate(UpdateType.SccPassword, -1));

                        // 2. Add passwords to the list of updates
                        List<CodecSetting> codecSettings = db.CodecSetting.Where(e => e.CodecId == scc.CodecId && e.IsPassword).ToList();
                        foreach (CodecSetting codecSetting in codecSettings)
                        {
                            if (db.CodecData.Any(e => e.CodecSettingId == codecSetting.Id && e.RegionId == scc.RegionId && !e.Deleted))
                            {
                                scc.SccUpdate.Add(new SccUpdate(UpdateType.CodecSetting, codecSetting.Id));
                            }
                        }
                    }

                    // The reported firmware and codec overwrite stored values on every check-in,
                    // not only for deleted or new units.
                    scc.FirmwareVersion = version;
                    // Compared before CodecId is overwritten on the next line. Reversing the two
                    // lines would always give false.
                    bool IsCodecChanged = scc.CodecId != codec.Id;
                    scc.CodecId = codec.Id;

                    string assignedVersion = scc.AssignedFirmwareVersion.Trim().ExtractFirmwareVersion().ReturnObject;
                    string reportedVersion = scc.FirmwareVersion.Trim().ExtractFirmwareVersion().ReturnObject;

                    // clear out any NetBurner tasks
                    if (assignedVersion.Equals(reportedVersion) | IsCodecChanged)
                    {
                        // Runs when the unit already reports its assigned version, for example
                        // assigned "1.2.3" and reported "1.2.3", or when the codec changed. The
                        // non-short-circuit `|` evaluates both sides.
                        scc.AssignedFirmwareVersion = "";
                        scc.RemoveUpdate(UpdateType.Firmware);
                    }

                    // Password updates from the previous codec no longer apply. They are removed
                    // and requeued for the new codec's password settings.
                    if (IsCodecChanged)
                    {
                        // Clear out any passwords...
                        List<SccUpdate> updatesToRemove = scc.SccUpdate.Where(e => e.UpdateType == (short)UpdateType.CodecSetting).ToList();
                        foreach (SccUpdate sup in updatesToRemove)
                        {
                            scc.SccUpdate.Remove(sup);
                        }

                        // Let's add passwords.
                        List<CodecSetting> codecSettings = db.CodecSetting.Where(e => e.CodecId == scc.CodecId && e.IsPassword).ToList();
                        foreach (CodecSetting codecSetting in codecSettings)
                        {
                            if (db.CodecData.Any(e => e.CodecSettingId == codecSetting.Id && e.RegionId == scc.RegionId && !e.Deleted))
                            {
                                scc.SccUpdate.Add(new SccUpdate(UpdateType.CodecSetting, codecSetting.Id));
                            }
                        }
                    }

                    // Set "Updated" flag
                    scc.Updated = scc.SccUpdate.Count == 0;

                    // Update system name, if present
                    if (!string.IsNullOrEmpty(csysname))
                    {
                        // An empty system name leaves the stored one unchanged, so a check-in
                        // without it does not erase it.
                        scc.CodecSystemName = csysname;
                    }
                }

                // Only "enter" and "exit" write a StateChange row and move State. Any other mode,
                // such as "update", leaves State alone. A null mode throws here and ends up in the
                // catch.
                if (mode.Equals("enter"))
                {
                    // An entry to the database.
                    StateChange stateChange = new StateChange();
                    // FromState is read before State is overwritten below, so the row records the
                    // transition.
                    stateChange.SccId = scc.Id;
                    stateChange.FirmwareVersion = scc.FirmwareVersion;
                    stateChange.FromState = scc.State;
                    stateChange.ToState = (short)Enums.SccState.OnNetwork;
                    stateChange.StateChangeTime = DateTime.UtcNow;
                    stateChange.IpAddress = ip;
                    stateChange.MacAddress = mac;
                    db.StateChange.Add(stateChange);
                    scc.State = (short)Enums.SccState.OnNetwork;
                    scc.LastStateChangeTime = DateTime.UtcNow;
                }
                else if (mode == "exit")
                {
                    // An exit from the database.
                    StateChange stateChange = new StateChange();
                    stateChange.SccId = scc.Id;
                    stateChange.FirmwareVersion = scc.FirmwareVersion;
                    stateChange.FromState = scc.State;
                    stateChange.ToState = (short)Enums.SccState.OffNetwork;
                    stateChange.StateChangeTime = DateTime.UtcNow;
                    stateChange.IpAddress = ip;
                    stateChange.MacAddress = mac;
                    db.StateChange.Add(stateChange);
                    scc.State = (short)Enums.SccState.OffNetwork;
                    scc.LastStateChangeTime = DateTime.UtcNow;
                }

                // Single commit for the new or changed unit, its update list and the state change
                // row.
                db.SaveChanges();

                // With noupdate the reply is always "<!--nodata-->" and no background work starts,
                // although the record changes above are still saved.
                if (noupdate)
                {
                    result.Success = true;
                    result.ReturnObject = "<!--nodata-->";
                }
                else
                {
                    // Decides which NetBurner tool PushFirmware will use, and whether a push may
                    // start on a plain check-in.
                    bool isTcpSupported = IsTcpSupported(scc);
                    // `|` binds tighter than `&&`, so this reads (mode is "update" or TCP
                    // supported) and CanPushFirmware. Both sides of `|` are always evaluated. A
                    // UDP-only unit therefore gets a push only on an "update" check-in.
                    if (mode.Equals("update") | isTcpSupported && CanPushFirmware(scc))
                    {
                        // Registration is checked only after the push conditions hold. An
                        // unregistered unit with a pending push gets an error message, while
                        // without a push it falls to the settings branch.
                        if (scc.IsRegistered)
                        {
                            _logger.LogInformation($"Trying to push the assigned firmware {scc.AssignedFirmwareVersion.Trim()} TCP: {isTcpSupported}");

                            // Not awaited: the reply returns before the push starts. The task
                            // receives the tracked `scc` entity and reads its id, IP and assigned
                            // version from it.
                            Task.Run(() => { PushFirmware(scc, isTcpSupported); });

                            result.Success = true;
                            if (isTcpSupported)
                            {
                                result.ReturnObject = "<!--firmware-->";
                            }
                            else
                            {
                                result.ReturnObject = "<!--nodata-->";
                            }
                        }
                        else
                        {
                            _logger.LogError("Cannot push firmware for an unapproved SCC.");
                            result.ReturnObject = "Cannot push firmware for an unapproved SCC.";
                        }
                    }
                    else
                    {
                        // Updated is false while any update remains queued.
                        if (!scc.Updated)
                        {
                            // Firmware entries are excluded, because they are handled only by the
                            // push branch above. Soft-deleted entries are ignored.
                            if (scc.SccUpdate.Any(e => !e.Deleted && !e.UpdateType.Equals((short)UpdateType.Firmware)))
                            {
                                if (scc.IsRegistered)
                                {
                                    _logger.LogInformation("Trying to update scc data using python script asynchronously");

                                    // Only the id is passed. The background method reloads the
                                    // unit and its updates in its own context.
                                    Task.Run(() => { UpdateSccUsingPython(scc.Id); });

                                    result.Success = true;
                                    result.ReturnObject = "<!--newdata-->";
                                }
                                else
                                {
                                    _logger.LogError("Cannot update an unapproved SCC");
                                    result.ReturnObject = "Cannot update an unapproved SCC";
                                }
                            }
                            else
                            {
                                result.Success = true;
                                result.ReturnObject = "<!--nodata-->";
                            }
                        }
                        else
                        {
                            result.Success = true;
                            result.ReturnObject = "<!--nodata-->";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred, for example the database error
                // wrapped by SaveChanges.
                result.ReturnObject = e.InnerException != null ? e.InnerException.Message : e.Message;
            }

            return result;
        }

        /// <summary>
        /// True means the unit's major.minor firmware is newer than the codec's last UDP-only
        /// version. Any failure, such as no CodecSupport row for the codec type or a version with
        /// fewer than two parts, is logged and gives false.
        /// </summary>
        private bool IsTcpSupported(Scc scc)
        {
            try
            {
                Codec codec = db.Codec.FirstOrDefault(e => e.Id == scc.CodecId);
                CodecSupport cs = db.CodecSupport.FirstOrDefault(e => e.CodecType.Equals(codec.Type));

                // Get firmware version...
                string reportedVersion = scc.FirmwareVersion.Trim().ExtractFirmwareVersion().ReturnObject;
                string udpVersion = cs.UdpUpToVersion.Trim().ExtractFirmwareVersion().ReturnObject;

                // Convert into x.x.0.0
                string[] v = reportedVersion.Split('.');
                reportedVersion = v[0] + "." + v[1] + ".0.0";

                v = udpVersion.Split('.');
                udpVersion = v[0] + "." + v[1] + ".0.0";

                return reportedVersion.CompareFirmwareVersion(udpVersion) > 0;
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// The request-side gate for a push. PushFirmware repeats the attempt limit and
        /// running-task checks against fresh data before it starts the tool. Any exception gives
        /// false.
        /// </summary>
        private bool CanPushFirmware(Scc scc)
        {
            try
            {
                // No assignment means nothing to push. A null AssignedFirmwareVersion throws and
                // is caught as false.
                if (string.IsNullOrEmpty(scc.AssignedFirmwareVersion.Trim()))
                {
                    return false;
                }

                string assignedVersion = scc.AssignedFirmwareVersion.Trim().ExtractFirmwareVersion().ReturnObject;
                string reportedVersion = scc.FirmwareVersion.Trim().ExtractFirmwareVersion().ReturnObject;

                // Already on the assigned version.
                if (assignedVersion.Equals(reportedVersion))
                {
                    return false;
                }

                // Matched by display string against the untrimmed assignment. If no row matches,
                // firmware.Id throws below and the result is false.
                Firmware firmware = db.Firmware.FirstOrDefault(e => e.Display.Equals(scc.AssignedFirmwareVersion));

                // Limit the number of reprogramming attempts within the configured period
                DateTime xMinutesAgo = DateTime.Now.AddMinutes(-1 * NetBurnerSettings.NumberOfTrialsInMinutes);
                // Counts attempts for this unit and firmware started within the last
                // NumberOfTrialsInMinutes, in local time as Process.StartTime is stored. Example:
                // NumberOfTrials 3, window 30, and two tasks 10 and 20 minutes ago still allow a
                // push.
                List<NetBurnerTask> tasks = db.NetBurnerTask
                    .Where(e =>
                        e.SccId.Equals(scc.Id) &&
                        e.FirmwareId.Equals(firmware.Id) &&
                        e.StartTime > xMinutesAgo)
                    .OrderByDescending(e => e.StartTime).ToList();

                // Check for timeout... skip push if another task has been already submitted...
                DateTime timeOut = DateTime.Now.AddMilliseconds(-1 * NetBurnerSettings.Timeout);
                // Timeout is in milliseconds. A Status 1 (started) task newer than that is treated
                // as still running and blocks a second push.
                bool TaskRunning = db.NetBurnerTask.Any(e => e.Status == 1 && e.SccId.Equals(scc.Id) && e.FirmwareId.Equals(firmware.Id) && e.StartTime > timeOut);

                // Check if NetBurner update is running right now
                return tasks.Count < NetBurnerSettings.NumberOfTrials && !TaskRunning;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the assigned firmware to a temporary file under NetBurnerSettings.Path, runs the
        /// TCP or UDP tool on it and records a NetBurnerTask row. On exit code 0 it clears the
        /// unit's firmware assignment and firmware updates. Every exception is logged and swallowed
        /// because nothing awaits this method.
        /// </summary>
        private void PushFirmware(Scc scc, bool isTcp)
        {
            _logger.LogInformation("Asynchronous firmware push procedure");

            string firmwareFileName = "";
            try
            {
                Thread.Sleep(10);

                // The IP is checked before the tool is launched with it as an argument. On failure
                // nothing is recorded.
                if (!IPAddress.TryParse(scc.IpAddress, out _))
                {
                    _logger.LogError("Invalid SCC IP address.");
                    return;
                }

                // Uses a new context because the request's context cannot be shared with this
                // background thread.
                using (var context = SccContext.GetDb())
                {
                    // The lookup and the checks below repeat CanPushFirmware on fresh data, since
                    // another check-in may have started a push meanwhile.
                    Firmware firmware = context.Firmware.FirstOrDefault(e => e.Display.Equals(scc.AssignedFirmwareVersion));
                    FirmwareContent firmwareContent = firmware.GetFirmwareContent(context);

                    // Limit the number of reprogramming attempts within the configured period
                    DateTime xMinutesAgo = DateTime.Now.AddMinutes(-1 * NetBurnerSettings.NumberOfTrialsInMinutes);
                    List<NetBurnerTask> tasks = context.NetBurnerTask
                        .Where(e =>
                            e.SccId.Equals(scc.Id) &&
                            e.FirmwareId.Equals(firmware.Id) &&
                            e.StartTime > xMinutesAgo)
                        .OrderByDescending(e => e.StartTime).ToList();

                    // Check for timeout... skip push if another task has been already submitted...
                    DateTime timeOut = DateTime.Now.AddMilliseconds(-1 * NetBurnerSettings.Timeout);
                    bool TaskRunning = context.NetBurnerTask.Any(e => e.Status == 1 && e.SccId.Equals(scc.Id) && e.FirmwareId.Equals(firmware.Id) && e.StartTime > timeOut);

                    // Same rule as in CanPushFirmware: fewer than NumberOfTrials recent attempts
                    // and no task still within its Timeout.
                    if (tasks.Count < NetBurnerSettings.NumberOfTrials && !TaskRunning)
                    {
                        NetBurnerTask task = new NetBurnerTask()
                        {
                            Details = "",
                            FirmwareDisplay = firmware.Display,
                            FirmwareId = firmware.Id,
                            SccId = scc.Id
                        };

                        // An 8-character random prefix keeps concurrent pushes from overwriting
                        // each other's file. The name is passed relative to the working directory
                        // set below, so Path must end with a separator.
                        string fileName = Guid.NewGuid().ToString().Substring(0, 8) + "_" + firmware.FileName;
                        string path = NetBurnerSettings.Path;
                        // Stored before the write so the finally block deletes the file even when
                        // the tool fails to start.
                        firmwareFileName = path + fileName;
                        File.WriteAllBytes(firmwareFileName, firmwareContent.Content);

                        // The tool lives in the same directory as the firmware file, and isTcp
                        // comes from the request-side check.
                        ProcessStartInfo psi = new ProcessStartInfo(path + (isTcp ? NetBurnerSettings.TcpFileName : NetBurnerSettings.UdpFileName));
                        // The template is split before placeholders are replaced, so an IP or file
                        // name always stays inside its own argument.
                        foreach (string argument in SplitArguments(NetBurnerSettings.Parameters))
                        {
                            psi.ArgumentList.Add(argument
                                .Replace("<ipaddr>", scc.IpAddress)
                                .Replace("<filename>", fileName));
                        }
                        psi.UseShellExecute = false;
                        psi.WorkingDirectory = path;
                        psi.CreateNoWindow = true;

                        using Process process = Process.Start(psi);
                        // The task is saved as Status 1 before waiting, so concurrent
                        // CanPushFirmware and PushFirmware checks see it as running.
                        task.StartTime = process.StartTime;
                        task.Status = 1;
                        context.NetBurnerTask.Add(task);
                        context.SaveChanges();

                        // Waits at most Timeout milliseconds, then kills the tool. A failing Kill,
                        // for example because the tool exited in between, is ignored.
                        if (!process.WaitForExit(NetBurnerSettings.Timeout))
                        {
                            try
                            {
                                process.Kill();
                            }
                            catch { }
                        }

                        // The ExitTime check is a second condition next to HasExited before the
                        // exit code is recorded as a result.
                        if (process.HasExited && process.ExitTime > new DateTime(2017, 1, 1))
                        {
                            _logger.LogInformation($"NetBurner auto update returned {process.ExitCode}");

                            task.EndTime = process.ExitTime;
                            task.ReturnCode = process.ExitCode;
                            task.Success = process.ExitCode == 0;
                            task.Status = 2; //Task completed

                            // Remove firmware update from list, if code is zero...
                            if (task.Success == true)
                            {
                                // Reloaded by id in this context, because the `scc` argument is
                                // tracked by the request's context and changes to it would not be
                                // saved here.
                                var reloadedScc = context.Scc.Include(e => e.SccUpdate).FirstOrDefault(e => e.Id == task.SccId);
                                reloadedScc.AssignedFirmwareVersion = "";
                                if (reloadedScc.SccUpdate.Any(e => e.UpdateType == (short)UpdateType.Firmware))
                                {
                                    List<SccUpdate> updatestoRemove = reloadedScc.SccUpdate.Where(e => e.UpdateType == (short)UpdateType.Firmware).ToList();
                                    foreach (SccUpdate sup in updatestoRemove)
                                    {
                                        reloadedScc.SccUpdate.Remove(sup);
                                    }
                                }
                                // Other queued updates, for example settings, keep Updated false.
                                reloadedScc.Updated = reloadedScc.SccUpdate.Count == 0;
                            }
                        }
                        else
                        {
                            // On this path, a killed tool that has not exited yet, the task keeps
                            // Status 1 and only gets the timeout message.
                            _logger.LogWarning(NetBurnerSettings.TimeoutMessage);
                            task.Details = NetBurnerSettings.TimeoutMessage;
                        }

                        // Saves the task's end state, or its timeout detail, together with any
                        // changes to the reloaded unit.
                        context.SaveChanges();
                    }
                    else
                    {
                        _logger.LogInformation("Deferring NetBurner update.");
                    }
                }
            }
            catch (Exception _e)
            {
                _logger.LogError(_e.ToString());
            }
            finally
            {
                try
                {
                    // Empty when the method returned or failed before a file name was chosen. A
                    // failed delete is ignored.
                    if (!string.IsNullOrEmpty(firmwareFileName))
                    {
                        File.Delete(firmwareFileName);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends the region's settings and SCC password to the unit through the external tool, and
        /// clears the settings, password and user name updates on exit code 0. emulateSuccess forces
        /// that outcome whatever the real exit code is.
        /// </summary>
        private void UpdateSccUsingPython(Guid sccId, bool emulateSuccess = false)
        {
            _logger.LogInformation("Asynchronous Python update procedure.");

            try
            {
                Thread.Sleep(10);

                using (var context = SccContext.GetDb())
                {
                    // First throws when the unit no longer exists. The outer catch logs it.
                    var scc = context.Scc.Include(e => e.SccUpdate).First(e => e.Id == sccId);

                    if (!IPAddress.TryParse(scc.IpAddress, out _))
                    {
                        _logger.LogError("[updatescc.py] Invalid SCC IP address.");
                        return;
                    }

                    // The unit's current password is passed to the tool as <password>. The
                    // region's password goes in the data as "sccpass".
                    string password = Crypto.Decrypt(scc.Password);

                    // Only non-deleted data of the unit's region and current codec is sent.
                    var region = context.Region.FirstOrDefault(e => e.Id == scc.RegionId);
                    var settings = context.CodecData
                        .Include(e => e.CodecSetting)
                        .Where(e => e.RegionId.Equals(scc.RegionId) && e.CodecSetting.CodecId == scc.CodecId && !e.Deleted).ToList();

                    // Builds "sccpass=<region password>&Name=value&..." with the values form-encoded.
                    // For example, setting A with value "5" and a checkbox with an empty value and
                    // ClearName "B" give "sccpass=…&A=5&B=on". A missing region throws here.
                    string data = "sccpass=" + WebUtility.UrlEncode(Crypto.Decrypt(region.SccPassword));
                    foreach (var setting in settings)
                    {
                        // Handle checkboxes
                        if (string.IsNullOrEmpty(setting.Value) && !string.IsNullOrEmpty(setting.CodecSetting.ClearName))
                        {
                            data = data + "&" + setting.CodecSetting.ClearName + "=on";
                        }
                        else
                        {
                            // Password settings are decrypted whole. Other values go through
                            // CodecDataModel.DecryptPasswords with the setting's ValueType before
                            // being form-encoded.
                            data = data + "&" + setting.CodecSetting.Name + "=" + WebUtility.UrlEncode(setting.CodecSetting.IsPassword ? Crypto.Decrypt(setting.Value) : CodecDataModel.DecryptPasswords(setting.CodecSetting.ValueType, setting.Value));
                        }
                    }

                    // Path and FileName are concatenated directly, so Path must end with a
                    // separator.
                    ProcessStartInfo psi = new ProcessStartInfo(UpdateSccPythonSettings.Path + UpdateSccPythonSettings.FileName);
                    psi.UseShellExecute = false;
                    // Placeholders are replaced after splitting, so the form data and password
                    // stay single arguments even when they contain spaces.
                    foreach (string argument in SplitArguments(UpdateSccPythonSettings.Parameters))
                    {
                        psi.ArgumentList.Add(argument
                                .Replace("<host>", scc.IpAddress)
                                .Replace("<data>", data)
                                .Replace("<password>", password)
                                .Replace("<ca>", UpdateSccPythonSettings.CertificateFile));
                    }
                    using Process process = Process.Start(psi);
                    // Timeout is in milliseconds. After a kill the code still reads ExitCode
                    // below.
                    if (!process.WaitForExit(UpdateSccPythonSettings.Timeout))
                    {
                        try
                        {
                            process.Kill();
                            _logger.LogError(UpdateSccPythonSettings.TimeoutMessage + " [updatescc.py].");
                        }
                        catch { }

                    }

                    // Reading ExitCode needs the process to have exited. Otherwise the exception
                    // goes to the outer catch and no updates are cleared.
                    int code = process.ExitCode;

                    // If testing... emulate success code...
                    if (emulateSuccess)
                    {
                        code = 0;
                    }

                    // If returm code is 0 - the update is successful, so let's remove associated updates...
                    if (code == 0)
                    {
                        // Update password
                        scc.Password = region.SccPassword;

                        // Remove associated scc updates
                        var updatestoRemove = scc.SccUpdate.Where(e => e.UpdateType == (short)UpdateType.SccPassword | e.UpdateType == (short)UpdateType.CodecSetting | e.UpdateType == (short)UpdateType.SccUsername).ToList();
                        // On success the stored password becomes the region's encrypted password,
                        // which the tool has just set on the unit. The password, settings and user
                        // name updates are removed, while firmware updates stay.
                        foreach (var sup in updatestoRemove)
                        {
                            scc.SccUpdate.Remove(sup);
                        }

                        // Any remaining firmware update keeps Updated false.
                        scc.Updated = scc.SccUpdate.Count == 0;

                        // Save changes...
                        context.SaveChanges();

                        _logger.LogInformation("Scc updated successfully [updatescc.py].");
                    }
                    else if (UpdateSccPythonSettings.ReturnCodes.Any(e => e.Code == code))
                    {
                        // Known non-zero codes are logged with their configured message. Others
                        // are logged with the number.
                        _logger.LogError($"[updatescc.py] " + UpdateSccPythonSettings.ReturnCodes.FirstOrDefault(e => e.Code == code).Message);
                    }
                    else
                    {
                        _logger.LogError($"[updatescc.py] Scc could not be updated [" + code.ToString() + "]");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Splits a settings template on unquoted whitespace and drops the quote characters. For
        /// example `-i &lt;ipaddr&gt; "-f x y"` gives "-i", "&lt;ipaddr&gt;" and "-f x y". A null
        /// template gives an empty list.
        /// </summary>
        private static List<string> SplitArguments(string template)
        {
            List<string> arguments = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;
            bool hasToken = false;
            // hasToken marks that an argument has started, so `""` produces one empty argument
            // while runs of spaces produce none.
            foreach (char c in template ?? "")
            {
                if (c == '"')
                {
                    // Quotes only toggle grouping and are never copied. An unclosed quote keeps
                    // the rest of the template in one argument.
                    inQuotes = !inQuotes;
                    hasToken = true;
                }
                else if (char.IsWhiteSpace(c) && !inQuotes)
                {
                    if (hasToken)
                    {
                        arguments.Add(current.ToString());
                        current.Clear();
                        hasToken = false;
                    }
                }
                else
                {
                    current.Append(c);
                    hasToken = true;
                }
            }
            // Flushes the last argument when the template does not end in whitespace.
            if (hasToken)
            {
                arguments.Add(current.ToString());
            }
            return arguments;
        }

        /// <summary>
        /// Used to validate the client certificate.
        /// </summary>
        public bool CustomCertificateValidation(HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // The subject must match the loaded CA certificate's subject before any chain is
            // built. A null certificate is rejected.
            if (cert == null || !cert.Subject.Equals(certificate.Subject))
            {
                return false;
            }

            // The certificate must chain up to the private root CA
            using (X509Chain caChain = new X509Chain())
            {
                // Only the loaded CA is trusted as root, and the system store is ignored.
                caChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                caChain.ChainPolicy.CustomTrustStore.Add(certificate);
                caChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Revocation is not checked, so the result depends only on the chain reaching the
                // loaded CA.
                return caChain.Build(cert);
            }
        }
    }
}
