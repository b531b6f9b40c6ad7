/*
 * Static helpers around System.AddIn for discovering add-ins, activating them at an isolation
 * level, shutting them down and forwarding isolation settings. InitializeStore stores each
 * discovered AddInToken in AddInInfo.AddIn, and LoadInstrumentAddIn casts its argument back to
 * AddInToken, so that object is what must be passed in. Most failures are logged or reported
 * through return values instead of being thrown.
 */
using System;
using System.AddIn.Hosting;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GARSALIA.Instruments.AddInFramework
{
    public static class HostAddInWrapper
    {
        private static readonly Logging.ILogIt logger = Logging.LogItFactory.Instance.GetLogger("HostAddInWrapper");

        public static List<AddInInfo> InitializeStore<T>(string path)
        {
            var addinInfo = new List<AddInInfo>();

            string[] warnings = null;
            try
            {
                logger.Trace("Reading path " + path + " for addins...");
                // Updates the pipeline store at path before the add-ins are rebuilt and searched.
                AddInStore.Update(path);

                // We need to call RebuildAddIns() because we distribute AddIns within a ClickOnce application.
                // AddInStore.Update caches all the addin information in %LocalAppData%\AddInStore, but ClickOnce applications don't have write access to that directory.
                // The cache is only used for discovery, which won't apply to ClickOnce AddIns, so it's safe to rely on reflection.
                var sw = Stopwatch.StartNew();
                warnings = AddInStore.RebuildAddIns(Path.Combine(path, "AddIns"));
                logger.Trace($"Took {sw.Elapsed.TotalMilliseconds}ms to rebuild addins");

                sw.Restart();
                // Searches the pipeline at path for add-ins matching host view type T.
                addinInfo = AddInStore.FindAddIns(typeof(T), path).Select(a => new AddInInfo
                {
                    FullName = a.AddInFullName,
                    AddIn = a,
                    Version = a.Version
                }).ToList();
                logger.Trace($"Took {sw.Elapsed.TotalMilliseconds}ms to find addins");
            }
            catch (Exception ex)
            {
                // Logs the inner exception's stack trace when there is one, otherwise the outer
                // one; the exception message is not logged.
                string outmsg = ex.InnerException?.StackTrace ?? ex.StackTrace;
                logger.Warn("InitializeStore Exception: " + outmsg);
                // Any failure discards partial results, so callers get an empty list instead of an
                // exception.
                addinInfo = new List<AddInInfo>();
            }

            // Warnings are still logged when FindAddIns threw after RebuildAddIns returned them.
            if ((warnings != null) && warnings.Any())
            {
                string warning = "Warnings thrown by RebuildAddIns\n\t" + string.Join("\n\t", warnings);
                logger.Warn(warning);
            }

            return addinInfo;

        }

        /// <summary>
        /// Returns true only when Shutdown completes without throwing; a null add-in returns false.
        /// </summary>
        public static bool UnLoadInstrumentAddIn(object addin)
        {
            logger.Info("UnLoadInstrumentAddIn called");
            var unloaded = false;
            if (addin != null)
            {

                try
                {
                    var addinCtl = AddInController.GetAddInController(addin);
                    logger.Debug("UnloadInstrumentAddIn calling addinCtl.Shutdown");
                   
                    // The process is read only so its id can be logged; in-process add-ins may
                    // have none.
                    var proc = addinCtl.AddInEnvironment?.Process;
                    if (proc != null)
                        logger.Debug($"UnloadInstrumentAddIn shutdown for ProcessId {proc.ProcessId}");

                    addinCtl.Shutdown();

                    unloaded = true;
                }
                catch (CannotUnloadAppDomainException ex)
                {
                    // An AppDomain that cannot be unloaded is logged and leaves the result false.
                    logger.Warn("UnloadInstrumentAddIn CannotUnloadAppDomainException Exception: " + ex.Message);
                }
                catch (Exception ex)
                {
                    var outMessage = ex.InnerException?.StackTrace ?? ex.StackTrace;
                    logger.Warn("UnloadInstrumentAddIn tossed Exception: " + outMessage);

                }
            }

            return unloaded;
        }

        /// <summary>
        /// assumptions: The caller should already have called UnloadInstrumentAddin()
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="token"></param>
        public static T LoadInstrumentAddIn<T>(object token, MafIsolation level)
        {
            // Discards the success flag, so failure shows up only as default(T).
            return LoadInstrumentAddIn<T>(token, level, out var _);
        }

        public static T LoadInstrumentAddIn<T>(object tok, MafIsolation level, out bool success)
        {
            // The cast sits outside the try, so a non-AddInToken argument throws instead of
            // returning default(T).
            var token = (AddInToken)tok;
            success = true;
            AddInProcess process = null;
            // Unit tests always activate in the current AppDomain, whatever level was requested.
            if (Core.Globals.InUnitTest)
            {
                level = MafIsolation.None;
            }
            try
            {
                switch (level)
                {
                    case MafIsolation.None:
                        return token.Activate<T>(AppDomain.CurrentDomain);

                    case MafIsolation.AppDomain:
                        // The GUID suffix gives each activation a distinct AppDomain name, so
                        // repeated loads of one add-in don't share a name.
                        var name = token.Name + Guid.NewGuid();
                        return token.Activate<T>(AddInSecurityLevel.FullTrust, name);

                    case MafIsolation.Process:
                        // Each Process-level activation starts its own external process before
                        // activating into it.
                        process = new AddInProcess();
                        process.Start();
                        return token.Activate<T>(process, AddInSecurityLevel.FullTrust);

                    // Reached for Unset and for any integer cast to MafIsolation outside the
                    // defined values.
                    default:
                        success = false;
                        return default(T);
                }
            }
            catch (Exception)
            {
                // Shuts down the process started for this attempt so a failed activation doesn't
                // leave it running; it is null for other levels.
                process?.Shutdown();
                success = false;
                return default(T);
            }
        }

        /// <summary>
        /// Passes the level through as a plain int rather than a MafIsolation value.
        /// </summary>
        public static void EstablishIsolationSafeguards(IGarsaliaMainHostView mhv, int level, string hostAssemblyDirectory, string addInAssemblyDirectory)
        {
            mhv.InitializeIsolationSafeguards(level, hostAssemblyDirectory, addInAssemblyDirectory);
        }
    }
}
