/*
 * Starts the desktop application. It sets up WinForms and crash handlers, warns when the .NET 4
 * full-profile registry entry is missing, and stops a second copy through a named mutex. A splash
 * screen runs on a thread-pool thread while the shell form's Load handler runs the init chain:
 * local database, remote database, factories, privileges, session, station settings and data sync.
 * Init methods write status to the shared splash field, and the main form's first activation sets
 * mreSpinner to close the splash. Crashes go to DoHandleException, which submits a bug report and
 * exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using PeldaZo.AutoTraq.Properties;
using System.Diagnostics;
using PeldaZo.Fobs.DBO;
using System.IO;
using PeldaZo.AutoTraq.Registration;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Logging;

namespace PeldaZo.AutoTraq
{
    internal static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex object stays referenced, and its name stays claimed,
        /// for as long as the process runs; a local could be collected while the app is still open.
        /// </summary>
        private static Mutex singleInstanceMutex;

        /// <summary>
        /// Form passed to Application.Run. Its Load event drives the whole init chain, init dialogs
        /// use it as their owner, and closing it ends the message loop; mainFormClosed sets it back
        /// to null after closing it.
        /// </summary>
        private static frmShell shellForm = null;
        /// <summary>
        /// Created and shown on a thread-pool worker. Main waits until it is non-null because the
        /// init methods call splash.UpdateStatus and use it as a message box owner; the worker sets
        /// it back to null after closing it.
        /// </summary>
        private static frmSplashScreen splash = null;
        /// <summary>
        /// Stays unsignaled until mainFormReady sets it; the splash worker polls it and closes the
        /// splash once it is set.
        /// </summary>
        private static ManualResetEvent mreSpinner = new ManualResetEvent(false);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both calls must come before any window is created, since
            // SetCompatibleTextRenderingDefault throws once a form exists, so they run before the
            // splash thread starts.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // CatchException routes exceptions thrown on the UI thread to
            // Application.ThreadException, while exceptions on other threads reach
            // AppDomain.UnhandledException; both handlers end in DoHandleException.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            #region .NET Framework Profile checking
            Microsoft.Win32.RegistryKey installedVersions = null;
            try
            {
                // If the key is missing, OpenSubKey returns null and GetValue throws, which lands
                // in the same catch as an Install value other than 1; either way only a warning is
                // shown and start-up continues.
                installedVersions = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full");
                if (Convert.ToInt32(installedVersions.GetValue("Install")) != 1)
                {
                    throw new Exception(".NET 4.0 Full Profile Not Found");
                }
            }
            catch
            {
                MessageBox.Show("It appears that the .NET 4 Full Profile Framework (Extended version) is not installed on this computer.\r\n" +
                                "\r\n" +
                                "The FULL PROFILE version of .NET Framework v4.0 is required for AutoTraq to function correctly. The software may continue but certain features may be disabled or may cause the software to crash.\r\n" +
                                "\r\n" +
                                "Please install the .NET 4 Full Profile Framework to avoid stability issues!",
                                "Warning!",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
            }
            #endregion

            #region Multiple instances of app check
            bool isNewMutexInstance = false;
            try
            {
                // With initiallyOwned true, the first process to create this name owns it and gets
                // isNewMutexInstance true, while a later process gets false. Any failure creating
                // the mutex is treated the same as another instance already running.
                singleInstanceMutex = new Mutex(true, "PeldaZo.AutoTraq.v3.INSTANCE", out isNewMutexInstance);
            }
            catch
            {
                singleInstanceMutex = null;
                isNewMutexInstance = false;
            }

            if (singleInstanceMutex == null || !isNewMutexInstance)
            {
                MessageBox.Show("Another instance of AutoTraq is already running on this computer.\r\n\r\n" +
                                    "Only one instance of this application can be running at any time!",
                                    "AutoTraq Is Already Running", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            #endregion

            // Stored in the runtime info that DoHandleException later appends to the bug report.
            MELNERA.API.Runtime.RuntimeInfo.Instance["Machine ID"] = Environment.UserDomainName + "\\" + Environment.MachineName;

            // Sets the instance ID before any database code runs; InitializeLocalDatabase later
            // compares the instances listed in the remote database against whatever GetID returns.
            DBO.DatabaseInstanceIDProvider.Current.SetID(new Guid(1, 0, 0, new byte[8]));

            #region SHOW SPLASH SCREEN

            // The splash gets its own worker with a DoEvents polling loop so it keeps repainting
            // while the main thread is busy with blocking init work. Main then sleeps in 500 ms
            // steps until the worker has assigned splash, because InitApplication writes to it
            // straight away.
            ThreadPool.QueueUserWorkItem((_) =>
            {
                splash = new frmSplashScreen();
                splash.Show();

                while (true)
                {
                    // WaitOne(100) returns true once mreSpinner is set; until then each pass waits
                    // up to 100 ms and then pumps this thread's messages.
                    if (mreSpinner.WaitOne(100)) break;

                    Application.DoEvents();
                }

                // Closed and cleared on the same worker thread that created it.
                splash.Close();
                splash = null;
            });

            while (splash == null) System.Threading.Thread.Sleep(500);

            #endregion

            #region DO STANDARD INIT

            // The shell is the form Application.Run waits on; the main form is created from the
            // shell's Load handler, and only after init succeeds.
            shellForm = new frmShell();

            shellForm.Load += shellForm_Load;

            try
            {
                // Blocks until the shell form closes, either from mainFormClosed after normal use
                // or from shellForm_Load when init fails.
                Application.Run(shellForm);
            }
            catch (Exception exc)
            {
                // Logging has its own try because TargetSite can be null and the log itself may be
                // unusable; a failure here must not stop DoHandleException from running.
                try
                {
                    Log.LogError("AUTOTRAQ.APP", "Application Crashed! {0}: {1}, At: {2} (Inner {3}: {4})",
                                   exc.GetType().ToString(),
                                   exc.Message,
                                   exc.TargetSite.ToString(),
                                              exc.InnerException != null ? exc.InnerException.GetType().ToString() : "Exception",
                                              exc.InnerException != null ? exc.InnerException.Message : "");
                }
                catch
                {
                }

                DoHandleException(exc);
            }
            #endregion
        }

        /// <summary>
        /// Runs on the UI thread inside Application.Run. An exception from InitApplication is
        /// logged and shown to the user and leaves initOk false, so the shell closes and the app
        /// exits; on success the main form is shown and wired to the splash and shutdown handlers.
        /// </summary>
        private static void shellForm_Load(object sender, EventArgs e)
        {
            bool initOk = false;
            try
            {
                initOk = InitApplication();
            }

            catch (Exception exc)
            {
                Log.LogError("AUTOTRAQ.APP", "An un-expected error occured during the application initialization. Aborting init, shutting down.. {0}: {1} at {2}",
                                    exc.GetType(),
                                    exc.Message,
                                    exc.TargetSite);

                MessageBox.Show("An error prevented the application from starting normally. Please re-start the software and try again.",
                                    "Initialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            if (initOk)
            {
                var mainForm = new frmMain();
                // BeforeFirstActivation is where the splash is dismissed, through mainFormReady
                // setting mreSpinner; FormClosed runs shutdown bookkeeping and closes the shell,
                // which ends Application.Run.
                mainForm.BeforeFirstActivation += mainFormReady;
                mainForm.FormClosed += mainFormClosed;
                mainForm.Show();
            }
            else
            {
                ((Form)sender).Close();
                Application.Exit();
            }
        }

        /// <summary>
        /// Runs the init steps in order, each relying on the one before: remote setup reads the
        /// connection settings held by the local database, and factories, privileges, session
        /// registration and station settings run only when the remote database came up. Returns
        /// true only when the local database initialized and station settings are ready;
        /// stationSettingsReady is set only inside the remote-success branch, so a remote failure
        /// also yields false.
        /// </summary>
        static bool InitApplication()
        {
            Stopwatch swInit = Stopwatch.StartNew();
            splash.UpdateStatus("Starting Up..");

            // Log must be initialized before the first LogMessage below.
            Log.InitLog();

            Log.LogMessage("AUTOTRAQ.INIT", "Application init sequence started");

            bool stationSettingsReady = false;

            #region INIT LOCAL DATABASE

            bool localDBInitialized = InitializeLocalDatabase();

            #endregion

            if (localDBInitialized)
            {
                Log.LogMessage("AUTOTRAQ.INIT", "Local database initialized. Preparing to initialize remote database..");

                #region CONNECT TO AND INITIALIZE REMOTE DATABASE, AS NEEDED

                bool remoteDBInitialized = InitializeRemoteDatabase();

                #endregion

                if (remoteDBInitialized)
                {
                    Log.LogMessage("AUTOTRAQ.INIT", "Remote database initialized successfully.");

                    RegisterFactories();

                    DBO.UserPrivileges.Init();

                    #region REGISTER NEW SESSION WITH LOCAL DATABASE

                    // A failure here shows the exception message and aborts init at once, skipping
                    // the data sync and the minimum splash time below.
                    try
                    {
                        MockLocalDB.Instance.RegisterNewApplicationSession();
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show("The local database could not be initialized due to an error.\r\n" +
                                                "\r\n" +
                                            exc.Message +
                                                "\r\n" +
                                                "\r\nPlease check to make sure you have enough disk space and that" +
                                                " you have permission to access the required file system objects.",
                                            "Local Database Init Failed",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Error);

                        return false;
                    }
                    #endregion

                    #region INIT STATION SETTINGS PROVIDER

                    // Comes back false both for an unregistered station and for a remotely
                    // disabled one; on those paths Application.Exit may already have been called.
                    stationSettingsReady = InitializeStationSettings();

                    if (!stationSettingsReady) Log.LogError("AUTOTRAQ.INIT", "Failed to load station settings");

                    #endregion
                }
                else
                {
                    Log.LogError("AUTOTRAQ.INIT", "Remote database initialization failed!");
                }
            }
            else
            {
                Log.LogError("AUTOTRAQ.INIT", "Local database initialization failed!");
            }

            if (localDBInitialized && stationSettingsReady)
            {
                Log.LogMessage("AUTOTRAQ.INIT", "Databases fully initialized, and station settings loaded successfully.");
                InitializeApplicationData();
                Log.LogMessage("AUTOTRAQ.INIT", "Application init sequence complete!");
            }
            else
            {
                Log.LogError("AUTOTRAQ.INIT", "Application init sequence failed!");
            }

            Cradle.CradleManager.LogLevel = int.MaxValue;

            // Pads the init time to at least one second so the splash stays readable. If init took
            // 300 ms, the thread sleeps 700 ms; at 1000 ms or more it does not sleep.
            int elapsedInit = (int)swInit.ElapsedMilliseconds;
            swInit.Stop();
            if (elapsedInit < 1000)
            {
                System.Threading.Thread.Sleep(1000 - elapsedInit);
            }

            return localDBInitialized && stationSettingsReady;
        }

        /// <summary>
        /// Called only after both databases and station settings are ready. While the remote
        /// connection is up, it checks the remote checksums for fob categories, fobs and users
        /// first, then syncs the distributor, fob category, fob and user providers in that order.
        /// Without a connection it skips all of that and only refreshes distributors.
        /// </summary>
        static void InitializeApplicationData()
        {
            Log.LogMessage("AUTOTRAQ.INIT", "Starting application data initialization..");

            #region SYNCH FROM REMOTE AS NECESSARY

            if (Providers.RemoteConnectionMonitor.Instance.IsConnected)
            {
                splash.UpdateStatus("Checking Remote Checksums (Fob Categories)..");
                MockDB.Instance.EnsureFobCategoriesCRCInSyncWithTableData();

                splash.UpdateStatus("Checking Remote Checksums (Fobs)..");
                MockDB.Instance.EnsureFobsCRCInSyncWithTableData();

                splash.UpdateStatus("Checking Remote Checksums (Users)..");
                MockDB.Instance.EnsureUsersCRCInSyncWithTableData();

                splash.UpdateStatus("Synchronizing Distributors..");
                Providers.DistributorsInfoProvider.Current.SynchDistributors();

                Providers.FobCategoriesProvider.Current.EnsureCachedFobCategoriesInSyncWithDatabase();

                splash.UpdateStatus("Synchronizing Fobs..");
                Providers.FobsInfoProvider.Current.SynchFobs();

                splash.UpdateStatus("Checking Cached Users Checksums..");
                Providers.UsersInfoProvider.Current.EnsureCachedUsersInSyncWithDatabase();
            }
            #endregion

            // Runs whether or not the remote connection is up, so distributors are refreshed on
            // every successful start.
            Providers.DistributorsInfoProvider.Current.Refresh();

            Log.LogMessage("AUTOTRAQ.INIT", "Application data initialization complete!");
        }

        /// <summary>
        /// Called after the remote database is up and before UserPrivileges.Init and session
        /// registration. Eleven factories and providers are registered with the shared repository,
        /// and six of them also get a logger delegate that forwards level and message to Log.LogDBO
        /// under a category tag such as USERS or FOBS.
        /// </summary>
        static void RegisterFactories()
        {
            Log.LogMessage("AUTOTRAQ.INIT", "Registering factories...");

            PeldaZo.DBO.Factories.Repository.RegisterFactory(Providers.StationTimeProvider.Instance);

            PeldaZo.DBO.Factories.Repository.RegisterFactory(DefaultFobTypeFactory.Instance);
            PeldaZo.DBO.Factories.Repository.RegisterFactory(DefaultFobConstraintsModeFactory.Instance);
            PeldaZo.DBO.Factories.Repository.RegisterFactory(DefaultFobSettingsTemplateFactory.Instance);

            PeldaZo.DBO.Factories.Repository.RegisterFactory(DistributorFactory.Instance);
            PeldaZo.DBO.Factories.Repository.RegisterFactory(UserFactory.Instance);

            UserFactory.Instance.Logger = ((int lvl, string msg) =>
            {
                Log.LogDBO("USERS", lvl, msg);
            });

            PeldaZo.DBO.Factories.Repository.RegisterFactory(FobFactory.Instance);
            FobFactory.Instance.Logger = ((int lvl, string msg) =>
            {
                Log.LogDBO("FOBS", lvl, msg);
            });

            PeldaZo.DBO.Factories.Repository.RegisterFactory(LockFactory.Instance);
            LockFactory.Instance.Logger = ((int lvl, string msg) =>
            {
                Log.LogDBO("LOCKS", lvl, msg);
            });

            PeldaZo.DBO.Factories.Repository.RegisterFactory(AuditTrailFactory.Instance);
            AuditTrailFactory.Instance.Logger = ((int lvl, string msg) =>
            {
                Log.LogDBO("AUDIT-TRAILS", lvl, msg);
            });

            PeldaZo.DBO.Factories.Repository.RegisterFactory(FobCategoryFactory.Instance);
            FobCategoryFactory.Instance.Logger = ((int lvl, string msg) =>
            {
                Log.LogDBO("FOBCATEGORY", lvl, msg);
            });

            PeldaZo.DBO.Factories.Repository.RegisterFactory(DefaultAutoTraqFobSettingsFactory.Instance);
            DefaultAutoTraqFobSettingsFactory.Instance.Logger = ((int lvl, string msg) =>
            {
                Log.LogDBO("FOBSETTINGS", lvl, msg);
            });

            Log.LogMessage("AUTOTRAQ.INIT", "Factories registered!");

            // Forced after all registrations and before InitializeStationSettings compares
            // DisableDate against this provider's local time.
            Providers.StationTimeProvider.Instance.ForceRemoteUpdate();
        }

        /// <summary>
        /// Returns false after a message box when the local database fails to initialize or its
        /// version can't be read. It also returns false, after calling Application.Exit, when the
        /// user cancels the isolated-mode or configuration dialog. Otherwise it tests whether the
        /// stored remote settings reach a database listing the current instance ID, and if not,
        /// lets the user pick isolated mode or configure a new connection.
        /// </summary>
        static bool InitializeLocalDatabase()
        {
            Log.LogMessage("AUTOTRAQ.INIT", "Initializing local database..");

            splash.UpdateStatus("Initializing Local Database..");

            MockLocalDB.DatabaseInitResult initResult = MockLocalDB.DatabaseInitResult.Unknown;
            try
            {
                initResult = MockLocalDB.Instance.Initialize();
            }
            catch (Exception exc)
            {
                Log.LogError("AUTOTRAQ.INIT", "Local database init failed: {0}", Log.LinePrintException(exc));
                initResult = MockLocalDB.DatabaseInitResult.Unknown;
            }

            // The result is a flags value. InitSuccess is required to go on, while FailedCRC and
            // Upgraded add detail to a successful init; FailedCRC is checked first, so when both
            // are set only the checksum warning is shown.
            if (!initResult.HasFlag(MockLocalDB.DatabaseInitResult.InitSuccess))
            {
                Log.LogError("AUTOTRAQ.INIT", "Local database init failed - cannot continue.");

                splash.UpdateStatus("Local Database Init Failed!");
                MessageBox.Show(splash, "The local database could not be initialized due to an error.\r\n" +
                                        "\r\n" +
                                        "Please check to make sure you have enough disk space and that" +
                                        " you have permission to access the required file system objects.",
                                    "Local Database Init Failed",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);

                return false;
            }

            if (initResult.HasFlag(MockLocalDB.DatabaseInitResult.FailedCRC))
            {
                Log.LogWarning("AUTOTRAQ.INIT", "Warning: Local database init failed checksum - local cache wiped and database reset.");

                splash.UpdateStatus("Local Database Failed Checksum!");
                MessageBox.Show(splash, "The data in local database was not a match for this computer. Perhaps the file was moved or the computer upgraded.\r\n" +
                                        "\r\n" +
                                        "To ensure continued functionality of the software the local cache was cleared and the AutoTraq software must be" +
                                        " reconfigured and registered before resuming operation.",
                                    "Local Database Warning",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
            }
            else if (initResult.HasFlag(MockLocalDB.DatabaseInitResult.Upgraded))
            {
                Log.LogMessage("AUTOTRAQ.INIT", "Local database was successfully upgraded!");

                splash.UpdateStatus("Local Database Was Upgraded!");
                MessageBox.Show(splash, "The local database was successfuly upgraded!",
                                    "Local Database Upgraded",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
            }

            // -1 remains only if reading the version throws, and in that case the method returns
            // false before the value is used.
            int dbVersion = -1;
            try
            {
                dbVersion = MockLocalDB.Instance.DBVersion;
                splash.UpdateStatus("Local Database v" + dbVersion.ToString() + " Initialized..");
            }
            catch (Exception exc)
            {
                Log.LogError("AUTOTRAQ.INIT", "Local database init failed: {0}", Log.LinePrintException(exc));

                MessageBox.Show(splash, "The local database could not be initialized due to an error.\r\n" +
                                        "\r\n" +
                                        "Please check to make sure you have enough disk space and that" +
                                        " you have permission to access the required file system objects.",
                                    "Local Database Init Failed",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);

                return false;
            }

            // Assumes new remote settings are needed until the stored connection is proven to
            // reach a database listing the current instance ID; any exception in the test below
            // leaves it true.
            bool needsNewRemote = true;

            #region TEST LOCAL SETTINGS TO SEE IF THEY MATCH THE CONNECTION
            try
            {
                bool settingsOk = false;
                System.Data.IDbConnection testCon = null;

                // Only the kinds MSSQL and MySQL can be tested. Any other stored kind, including
                // an empty one, leaves testCon null, so the settings count as invalid.
                switch (MockLocalDB.Instance.RemoteDBKind)
                {
                    case "MSSQL":
                        testCon = MockDB.AttemptConnectAndVerifyStructueMSSQL(MockLocalDB.Instance.RemoteDBServer, MockLocalDB.Instance.RemoteDBName, true);
                        break;
                    case "MySQL":
                        testCon = MockDB.AttemptConnectAndVerifyStructueMySQL(MockLocalDB.Instance.RemoteDBServer, MockLocalDB.Instance.RemoteDBName, true);
                        break;
                    default:
                        testCon = null;
                        break;
                }

                if (testCon != null)
                {
                    // Each returned instance's Item1 is compared with the current ID; one match is
                    // enough to accept the stored settings.
                    var instances = MockDB.GetInstances(testCon);
                    foreach (var instance in instances)
                    {
                        if (instance.Item1 == DBO.DatabaseInstanceIDProvider.Current.GetID())
                        {
                            settingsOk = true;
                            break;
                        }
                    }
                }

                if (testCon != null)
                {
                    if (settingsOk)
                    {
                        testCon.Close();
                        Log.LogMessage("AUTOTRAQ.INIT", "Local database already contains valid setting for the remote database.");
                        needsNewRemote = false;
                    }
                }
            }
            catch { }
            #endregion

            #region SHOW NOTIFICATION OF ISOLATED MODE
            // The isolated-mode prompt appears only when all three remote settings are present and
            // the test still failed; if any of them is blank, the user goes straight to the
            // configuration dialog.
            if (needsNewRemote && !string.IsNullOrWhiteSpace(MockLocalDB.Instance.RemoteDBKind) &&
                                      !string.IsNullOrWhiteSpace(MockLocalDB.Instance.RemoteDBName) &&
                                      !string.IsNullOrWhiteSpace(MockLocalDB.Instance.RemoteDBServer))
            {
                Log.LogWarning("AUTOTRAQ.INIT", "Local database contains settings for the remote database but a remote connection could not be established. Notifying user of isolated mode..");

                shellForm.Activate();

                var notificationDialog = new PeldaZo.AutoTraq.Dialogs.IsolatedModeNotificationDialog();
                // Isolated mode is offered only while IsolatedRestartsAllowed is above zero.
                notificationDialog.AllowIsolatedMode = MockLocalDB.Instance.IsolatedRestartsAllowed > 0;
                if (notificationDialog.ShowDialog() == DialogResult.Cancel)
                {
                    Log.LogWarning("AUTOTRAQ.INIT", "User aborted application start-up..");
                    Application.Exit();
                    return false;
                }
                else
                {
                    // After a non-cancel close, the dialog's flag decides the path: true leads to
                    // the configuration dialog below, false continues without a remote connection.
                    needsNewRemote = notificationDialog.UserRequestedDatabaseConfiguration;
                    if (needsNewRemote)
                    {
                        Log.LogMessage("AUTOTRAQ.INIT", "User chose to select a different database.");
                    }
                    else
                    {
                        Log.LogMessage("AUTOTRAQ.INIT", "User chose to start the application in isolated mode.");
                    }
                }
            }
            #endregion

            #region SHOW CONNECTION SETUP DIALOG

            // Any result but OK from the configuration dialog ends start-up.
            if (needsNewRemote)
            {
                Log.LogMessage("AUTOTRAQ.INIT", "Local database doesn't contain valid setting for the remote database. Allowing user to select remote database and instance..");
                shellForm.Activate();
                var dlg = new PeldaZo.AutoTraq.Dialogs.ConfigureLocalDatabaseDialog() { StartPosition = FormStartPosition.CenterScreen };
                if (dlg.ShowDialog(shellForm) != DialogResult.OK)
                {
                    Log.LogWarning("AUTOTRAQ.INIT", "User aborted remote database configuration..");
                    Application.Exit();
                    return false;
                }
            }

            #endregion

            Log.LogMessage("AUTOTRAQ.INIT", "Local database version {0} was initialized successfully.", dbVersion);
            return true;
        }


        /// <summary>
        /// Initializes the remote database from the kind, server and name stored in the local
        /// database, so it must run after InitializeLocalDatabase. HintConnectionLost is called on
        /// both outcomes before the result is returned.
        /// </summary>
        static bool InitializeRemoteDatabase()
        {
            Log.LogMessage("AUTOTRAQ.INIT", "Initializing {0} remote database..", MockLocalDB.Instance.RemoteDBKind);
            splash.UpdateStatus("Initializing Remote Database..");
            bool remoteDBInitialized = MockDB.Initialize(MockLocalDB.Instance.RemoteDBKind, MockLocalDB.Instance.RemoteDBServer, MockLocalDB.Instance.RemoteDBName);

            if (remoteDBInitialized)
            {
                Log.LogMessage("AUTOTRAQ.INIT", "Remote database version {0} initialized ..", MockDB.Instance.DBVersion);

            }
            else
            {
                Log.LogError("AUTOTRAQ.INIT", "Remote database initialization failed!");
            }

            Providers.RemoteConnectionMonitor.Instance.HintConnectionLost();

            return remoteDBInitialized;
        }

        /// <summary>
        /// Returns true only when the station is registered and not disabled. An unregistered
        /// station gets the registration dialog: on OK the registration is saved and the app exits,
        /// and for any dialog result the method returns false.
        /// </summary>
        static bool InitializeStationSettings()
        {
            splash.UpdateStatus("Initializing Station Settings..");

            bool registered = Providers.StationSettings.CurrentSettings.IsRegistered;
            if (!registered)
            {
                splash.UpdateStatus("Software Registration Required");
                var regDialog = SoftwareRegistrationDialog.GetRegistrationDialog();

                if (regDialog.ShowDialog(shellForm) == DialogResult.OK)
                {
                    Providers.StationSettings.CurrentSettings.UpdateRegistration(regDialog.ConnectedCradleID,
                                                                       regDialog.RegisteredCradleLabel,
                                                                       regDialog.RegisteredStationName,
                                                                       regDialog.RegisteredSoftwareLabel,
                                                                       regDialog.RegistrationNumber);

                    Application.Exit();
                }

                return false;
            }

            splash.UpdateStatus("Synchronizing Station Settings Remotely..");
            // Synced before the disable check, so the check below reads the freshly synced
            // DisableDate.
            Providers.StationSettings.CurrentSettings.SyncRemotely();

            // Disabled means DisableDate is already past by station time. A DisableDate of
            // yesterday shuts down, one of tomorrow lets start-up continue, and an exactly equal
            // time still counts as enabled.
            var stationNotEnabled = Providers.StationSettings.CurrentSettings.DisableDate < Providers.StationTimeProvider.Instance.GetLocalTime();

            if (stationNotEnabled)
            {
                splash.UpdateStatus("Station Remotely Disabled!");
                Log.LogMessage("AUTOTRAQ.INIT", "Station was remotely disabled. Shutting down..");

                MessageBox.Show("The AutoTraq software on this computer has been disabled by your administrator.\r\n" +
                                        "\r\n" +
                                        "If you believe this message is in error please contact your Local Administrator!",
                                        "Station Disabled", MessageBoxButtons.OK, MessageBoxIcon.Information);

                Application.Exit();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Raised by the main form before it first activates. Setting mreSpinner ends the splash
        /// worker's loop, which closes the splash on that worker's thread; the main form is then
        /// activated so it comes to the front.
        /// </summary>
        static void mainFormReady(object sender, EventArgs e)
        {
            Log.LogMessage("Main", "Main form loaded.. done with loading splashscreen.");

            mreSpinner.Set();
            (sender as Form).Activate();
        }

        /// <summary>
        /// Records the session end and, if a user is signed in, a logoff audit, each with failures
        /// ignored so closing always continues. Closing the shell afterwards ends Application.Run
        /// in Main; the handle and disposal checks skip this when the shell is already gone.
        /// </summary>
        static void mainFormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                MockLocalDB.Instance.RegisterApplicationSessionShutdown();
            }
            catch { }

            if (Providers.UsersInfoProvider.Current.AuthenticatedUser != null)
            {
                try
                {
                    //log user out
                    MockDB.Instance.RecordUserLogoffAudit(Providers.UsersInfoProvider.Current.AuthenticatedUser);
                }
                catch { }
            }

            if (shellForm != null && !shellForm.IsDisposed && shellForm.IsHandleCreated)
            {
                shellForm.Close();
                shellForm = null;
            }
        }

        /// <summary>
        /// Receives exceptions from non-UI threads. ExceptionObject need not be an Exception, and
        /// then null is passed on; the first log line in DoHandleException handles a null stack
        /// trace.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            DoHandleException(e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Receives exceptions from the UI thread, because Main set
        /// UnhandledExceptionMode.CatchException.
        /// </summary>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            DoHandleException(e.Exception);
        }

        /// <summary>
        /// Used when the bug report can't be built, submitted or shown. Every part of the exception
        /// summary that could throw is inside a try, and if the message box itself fails,
        /// DialogResult.None is returned.
        /// </summary>
        static DialogResult ShowExceptionDialog(Exception exc, string title)
        {
            var sb = new System.Text.StringBuilder("An unexpected application error occurred.\r\n\r\nTechnical error information:");
            sb.AppendLine();
            sb.AppendLine("____________________________________________________________________________");
            sb.AppendLine();

            try
            {
                sb.AppendLine(MELNERA.API.Runtime.BugReport.GetExceptionDescription(exc, "{0}.{1}.{2}.{3}"));
                sb.AppendLine();

                sb.AppendFormat("  Message: {0}\r\n", exc.Message);
                sb.AppendFormat("  Type: {0}\r\n", exc.GetType());
                sb.AppendFormat("  Target: {0}\r\n", exc.TargetSite);
                sb.AppendFormat("  Source: {0}\r\n", exc.Source);

                if (exc.InnerException != null)
                {
                    sb.AppendFormat("\tInner Exception: " + exc.InnerException.Message + "\r\n");
                }
                else
                {
                    sb.AppendFormat("\tNo Inner Exception\r\n");
                }
            }
            catch
            {
                sb.AppendLine(" -- UNABLE TO GENERATE ERROR MESSAGE SUMMARY --");
            }

            sb.AppendLine("____________________________________________________________________________");
            sb.AppendLine();
            sb.AppendLine("If this problem persists, please notify PeldaZo Technical Support!");

            DialogResult result = DialogResult.None;
            try
            {
                result = MessageBox.Show(sb.ToString(), title ?? "CRITICAL ERROR",
                       MessageBoxButtons.AbortRetryIgnore,
                       MessageBoxIcon.Error);
            }
            catch
            {
                //we probably are in too deep
            }

            return result;
        }

        /// <summary>
        /// Picks the log to attach by size. Up to 50 KB (51200 bytes) it returns the log file
        /// itself; under 5 MB it zips the whole file and uses that zip if it is under 1 MB;
        /// otherwise it makes a chunked zip. For example, a 3 MB log whose zip comes to 1.2 MB goes
        /// to CreateArchive with chunking, which keeps its first and last 1 MB. Returns null when
        /// Log supplies no file list.
        /// </summary>
        static string GetBugReportAttachement()
        {
            var files = Log.GetLogFiles();

            if (files == null) return null;

            // Only the first file from Log.GetLogFiles is considered.
            var file = files.First();
            var info = new FileInfo(file);

            if (info.Length > 51200) //50k
            {
                if (info.Length < 5242880) //5M
                {
                    var archive = CreateArchive(file, false);
                    info = new FileInfo(archive);

                    if (info.Length < 1048576) return archive; //1M                    
                }

                //too big
                return CreateArchive(file, true);
            }

            return file;
        }

        /// <summary>
        /// Writes inputFile into a new zip at maximum compression under a unique temp path with a
        /// fixed suffix and returns that path; if anything throws, it deletes the partial zip and
        /// returns null. With chunking requested and a source of at least 2 MB, two entries are
        /// written: name.part0 with the first 1 MB and name.part1 with the last 1 MB. A missing
        /// input file gives a zip with no entries.
        /// </summary>
        private static string CreateArchive(string inputFile, bool chunkIt)
        {
            string outputFile = Path.GetTempFileName() + "_autotraqlogs.zip";
            try
            {
                using (FileStream fs = File.Create(outputFile))
                using (ZipOutputStream s = new ZipOutputStream(fs))
                {
                    s.IsStreamOwner = true;
                    s.SetLevel(9); //0-9, 9 being the highest level of compression

                    ZipEntry entry = null;
                    if (File.Exists(inputFile))
                    {
                        int part = 0;
                        var sourceInfo = new FileInfo(inputFile);

                        // Below 2 MB (2097152 bytes) the first and last 1 MB would overlap, so the
                        // whole file goes into one unsplit entry.
                        if (sourceInfo.Length < 2097152)
                        {
                            chunkIt = false;
                        }

                        // Runs once for an unchunked archive and twice when chunking; each pass
                        // reopens the source, so part 1 seeks on a fresh stream.
                        do
                        {
                            // Opened with FileShare.ReadWrite so the read succeeds even when
                            // another handle has the file open for writing.
                            using (var sourceStream = File.Open(inputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                entry = new ZipEntry(ZipEntry.CleanName(Path.GetFileName(inputFile)) + (chunkIt ? ".part" + part.ToString() : ""));
                                if (chunkIt)
                                {
                                    // The declared entry size matches what the copy loop writes:
                                    // exactly 1 MB per chunk, or the full source length.
                                    entry.Size = 1048576; //1M
                                }
                                else
                                {
                                    entry.Size = sourceInfo.Length;
                                }

                                entry.DateTime = sourceInfo.LastWriteTime;
                                s.PutNextEntry(entry);

                                //for the second part, we want to seek to the END-1M so we can get the last 1M
                                if (part == 1)
                                {
                                    // Part 1 starts 1 MB before the end. For a 3,000,000-byte log
                                    // that is offset 1,951,424, so the part holds the last
                                    // 1,048,576 bytes.
                                    sourceStream.Seek(sourceInfo.Length - 1048576, SeekOrigin.Begin);
                                }

                                byte[] buffer = new byte[4096];
                                int bytesRead = 0;
                                int sumRead = 0;

                                do
                                {
                                    bytesRead = sourceStream.Read(buffer, 0, buffer.Length);
                                    if (bytesRead > 0)
                                    {
                                        // Caps a chunk at 1 MB by writing only the bytes still
                                        // needed. For example, with 1,046,528 bytes written and a
                                        // full 4096-byte buffer, it writes 2048 bytes and stops.
                                        if (chunkIt && sumRead + bytesRead > 1048576) //only write out the first 1M
                                        {
                                            s.Write(buffer, 0, 1048576 - sumRead);
                                            sumRead = 1048576;
                                            break;
                                        }
                                        else
                                        {
                                            s.Write(buffer, 0, bytesRead);
                                            sumRead += bytesRead;
                                        }
                                    }
                                } while (bytesRead != 0);
                            }

                            s.Flush();
                            s.CloseEntry();
                            part++;
                        } while (chunkIt && part < 2);
                    }
                }

                return outputFile;
            }
            catch (Exception exc)
            {
                Console.WriteLine("Unexpected error adding file to archive.. " + exc.Message);
                try { File.Delete(outputFile); }
                catch { }

                return null;
            }
        }

        /// <summary>
        /// Logs and prints the exception, stores runtime details for the report, then builds and
        /// submits a bug report with a log attachment and shows the bug number it gets back. If any
        /// of that throws, a plain exception dialog is shown instead. The finally always calls
        /// Application.Exit, so the app shuts down after every exception routed here.
        /// </summary>
        static void DoHandleException(Exception exc)
        {
            Log.LogError("AUTOTRAQ.APP", "Unhandled Exception: {0}; Stack Trace: {1}", exc, exc == null ? "" : exc.StackTrace);

            Console.WriteLine("--- [ APP CRASHED ]-----------------------------------------------------------------------------------------");
            Console.WriteLine(exc);
            Console.WriteLine("------------------------------------------------------------------------------------------------------------");

            try
            {
                MELNERA.API.Runtime.RuntimeInfo.Instance["Forms Open"] = Application.OpenForms.Count.ToString() + " form(s)";
            }
            catch
            {
            }

            // Remote details are read only when the remote database was initialized, and each read
            // has its own try so one failing value doesn't lose the rest; otherwise placeholders
            // are stored.
            if (MockDB.IsInitialized)
            {
                try { MELNERA.API.Runtime.RuntimeInfo.Instance["Remote DB"] = MockDB.Instance.PhysicalLocation; }
                catch { }
                try { MELNERA.API.Runtime.RuntimeInfo.Instance["Remote DB Ver"] = MockDB.Instance.DBVersion.ToString(); }
                catch { }
                try { MELNERA.API.Runtime.RuntimeInfo.Instance["Remote DB Instance"] = DBO.DatabaseInstanceIDProvider.Current.GetID().ToString(); }
                catch { }
                try { MELNERA.API.Runtime.RuntimeInfo.Instance["Remote DB Inst Name"] = DBO.DatabaseInstanceIDProvider.Current.GetInstanceName(); }
                catch { }
            }
            else
            {
                MELNERA.API.Runtime.RuntimeInfo.Instance["Remote DB"] = "-- INFO NOT YET AVAILABLE --";
                MELNERA.API.Runtime.RuntimeInfo.Instance["Remote DB Ver"] = "-- INFO NOT YET AVAILABLE --";
                MELNERA.API.Runtime.RuntimeInfo.Instance["Remote DB Instance"] = "-- INFO NOT YET AVAILABLE --";
                MELNERA.API.Runtime.RuntimeInfo.Instance["Remote DB Inst Name"] = "-- INFO NOT YET AVAILABLE --";
            }

            try { MELNERA.API.Runtime.RuntimeInfo.Instance["Local DB Ver"] = MockLocalDB.Instance.DBVersion.ToString(); }
            catch { }

            try
            {
                var report = new MELNERA.API.Runtime.BugReport("PeldaZo AutoTraq", "Misc");
                report.CustomerEmail = "noreply@nowhere";
                // The contact address comes from the signed-in user if there is one, else from a
                // stored Primary Admin runtime entry, else it stays the fixed default set above.
                var signedInUser = Providers.UsersInfoProvider.Current.AuthenticatedUser;
                if (signedInUser != null)
                {
                    report.CustomerEmail = signedInUser.GetPrimaryEmailAddress();
                }
                else if (MELNERA.API.Runtime.RuntimeInfo.Instance["Primary Admin"] != null)
                {
                    report.CustomerEmail = MELNERA.API.Runtime.RuntimeInfo.Instance["Primary Admin"];
                }

                report.AppendRuntimeInfo();
                report.SetException(exc, true, "{0}.{1}.{2}.{3}");
                report.AppendAssemblyList();

                string attachment = null;
                try
                {
                    attachment = GetBugReportAttachement();
                    if (attachment != null)
                    {
                        report.ZipAttachements = false;
                        // The open-and-close is an access check: if the file can't be opened for
                        // reading, it throws, the catch skips AttachFile, and the report goes out
                        // without an attachment.
                        using (FileStream fs = File.Open(attachment, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { fs.Close(); }

                        report.AttachFile(attachment);
                    }
                }
                catch
                {
                }

                report.ForceNewBug = false;
                var bugReportResult = report.Submit();

                // Only files under the temp folder are deleted, which covers the zips from
                // CreateArchive; a raw log returned from outside that folder is left in place.
                if (attachment != null && attachment.StartsWith(Path.GetTempPath(), StringComparison.InvariantCultureIgnoreCase))
                {
                    File.Delete(attachment);
                }

                // Takes the bug number from the submit response text; with no match the dialog
                // gets an empty number.
                var regex = new System.Text.RegularExpressions.Regex("bug number=\"(.*)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Singleline);
                var bugId = "";
                var match = regex.Match(bugReportResult);
                if (match.Success)
                {
                    bugId = match.Groups[1].Value;
                }

                var dlg = new CrashNotificationDialog() { BugNumber = bugId };
                dlg.ShowDialog();
            }
            catch
            {
                // Reached when building, submitting or showing the report fails; the finally below
                // still exits.
                ShowExceptionDialog(exc, "Unexpected Error");
            }
            finally
            {
                Application.Exit();
            }
        }
    }
}
