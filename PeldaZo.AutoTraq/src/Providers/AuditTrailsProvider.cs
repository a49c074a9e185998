namespace PeldaZo.AutoTraq.Providers
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using PeldaZo.AutoTraq.DBO;
    using PeldaZo.AutoTraq.Export;
    using PeldaZo.AutoTraq.Logging;
    using PeldaZo.AutoTraq.Printing;
    using PeldaZo.DBO;
    using PeldaZo.DBO.Audit;
    using PeldaZo.DBO.Fobs;
    using PeldaZo.DBO.Locks;
    using PeldaZo.DBO.Users;

    /// <summary>
    /// Singleton that uploads locally recorded audit events to the main database, answers filtered
    /// and sorted queries, and runs one background export at a time. It raises weak events on
    /// upload state changes and on upload errors.
    /// </summary>
    internal class AuditTrailsProvider : MELNERA.Events.WeakEventSource, MELNERA.Events.IWeakEventTarget
    {
        #region Helper Classes
        public enum AuditTrailsSortColumns
        {
            AccessTime,
            Fob,
            User,
            LockID,
            Customer,
            Asset,
            Status,
        }
        #endregion

        #region Private Fields
        private bool _isUploading;
        private ExportOperation _currentExportOperation;
        private readonly object _synchObject = new object();
        #endregion

        #region Constructors
        /// <summary>
        /// Created once when the class is first used. All callers share the flags and the export
        /// state through Current.
        /// </summary>
        private static readonly AuditTrailsProvider _instance = new AuditTrailsProvider();

        /// <summary>
        /// The order of these event names fixes the indexes 0 and 1 that are used when raising
        /// state-changed and upload-error events.
        /// </summary>
        private AuditTrailsProvider()
            : base(new string[] { "AuditTrailsProviderStateChanged", "AuditTrailsProviderUploadError" }, Log)
        {
            this.LockFactory = (AutoTraq.DBO.LockFactory)PeldaZo.DBO.Factories.Repository.GetFactory(typeof(AutoTraq.DBO.LockFactory));
            this.AuditTrailFactory = (PeldaZo.DBO.Audit.AuditTrailFactory)PeldaZo.DBO.Factories.Repository.GetFactory(typeof(AutoTraq.DBO.AuditTrailFactory));
        }

        private static void Log(int level, string message)
        {
            Logging.Log.LogDBO("AUDITTRAILS-PROVIDER", level, message);
        }
        #endregion


        #region Public Methods
        #region Public Properties

        public static AuditTrailsProvider Current
        {
            get
            {
                return _instance;
            }
        }

        internal AutoTraq.DBO.LockFactory LockFactory
        {
            get;
            private set;
        }

        internal PeldaZo.DBO.Audit.AuditTrailFactory AuditTrailFactory
        {
            get;
            private set;
        }
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// Gets the total number of audit trails in the local database
        /// that correspond to the filtering parameters.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="onlyATandP1">if set to <c>true</c> [ot andp1].</param>
        /// <param name="filterOnlyValid">if set to <c>true</c> [filter only valid].</param>
        /// <param name="filterOnlyInvalid">if set to <c>true</c> [filter only invalid].</param>
        /// <param name="filterUserID">The filter user ID.</param>
        /// <param name="filterLockID">The filter lock ID.</param>
        /// <param name="filterAssetTag">The filter asset tag.</param>
        /// <param name="filterCustomerTag">The filter customer tag.</param>
        /// <returns></returns>
        public int GetAuditTrailsCount(
            DateTimeOffset start, 
            DateTimeOffset end, 
            bool onlyATandP1,
            bool filterOnlyValid,
            bool filterOnlyInvalid,
            Guid? filterUserID,
            int? filterLockID,
            string filterAssetTag,
            string filterCustomerTag)
        {
            return 
                MockDB.Instance.GetAuditTrailsCount(
                    start, end, 
                    onlyATandP1, 
                    filterOnlyValid,
                    filterOnlyInvalid,
                    filterUserID, 
                    filterLockID, 
                    filterAssetTag, 
                    filterCustomerTag);
        }

        /// <summary>
        /// Retrieves the query context for audit trails in the local database 
        /// that correspond to the filtering and sorting parameters, which can 
        /// later be used to load audit trails using <see cref="GetAuditTrails"/>.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="onlyATandP1">if set to <c>true</c> [ot andp1].</param>
        /// <param name="filterOnlyValid">if set to <c>true</c> [filter only valid].</param>
        /// <param name="filterOnlyInvalid">if set to <c>true</c> [filter only invalid].</param>
        /// <param name="filterUserID">The filter user ID.</param>
        /// <param name="filterLockID">The filter lock ID.</param>
        /// <param name="filterAssetTag">The filter asset tag.</param>
        /// <param name="filterCustomerTag">The filter customer tag.</param>
        /// <param name="sortColumn">The sort column.</param>
        /// <param name="sortAscending">if set to <c>true</c> [sort ascending].</param>
        /// <returns></returns>
        public MockDB.IRetrieveAuditTrailsToken GetAuditTrailsQueryToken(
            DateTimeOffset start,
            DateTimeOffset end, 
            bool onlyATandP1,
            bool filterOnlyValid,
            bool filterOnlyInvalid,
            Guid? filterUserID,
            int? filterLockID,
            string filterAssetTag,
            string filterCustomerTag,
            AuditTrailsSortColumns sortColumn,
            bool sortAscending)
        {
            // Each sort column picks its own ordered query token. Any column not listed falls back
            // to ordering by access time.
            if (sortColumn == AuditTrailsSortColumns.AccessTime)
            {
                return MockDB.Instance.CreateRetriveAuditTrailsOrderedByAccessTimeToken(
                    start, end, 
                    onlyATandP1, 
                    filterOnlyValid,
                    filterOnlyInvalid,
                    filterUserID, 
                    filterLockID, 
                    filterAssetTag, 
                    filterCustomerTag, 
                    sortAscending);
            }
            else if (sortColumn == AuditTrailsSortColumns.Fob)
            {
                return MockDB.Instance.CreateRetriveAuditTrailsOrderedByFobToken(
                    start, end, 
                    onlyATandP1, 
                    filterOnlyValid,
                    filterOnlyInvalid,
                    filterUserID, 
                    filterLockID, 
                    filterAssetTag, 
                    filterCustomerTag, 
                    sortAscending);
            }
            else if (sortColumn == AuditTrailsSortColumns.User)
            {
                return MockDB.Instance.CreateRetriveAuditTrailsOrderedByUserToken(
                    start, end,
                    onlyATandP1,
                    filterOnlyValid,
                    filterOnlyInvalid,
                    filterUserID, 
                    filterLockID, 
                    filterAssetTag, 
                    filterCustomerTag, 
                    sortAscending);
            }
            else if (sortColumn == AuditTrailsSortColumns.LockID)
            {
                return MockDB.Instance.CreateRetriveAuditTrailsOrderedByLockToken(
                    start, end, 
                    onlyATandP1,
                    filterOnlyValid,
                    filterOnlyInvalid,
                    filterUserID, 
                    filterLockID, 
                    filterAssetTag, 
                    filterCustomerTag, 
                    sortAscending);
            }
            else if(sortColumn == AuditTrailsSortColumns.Asset)
            {
                return MockDB.Instance.CreateRetriveAuditTrailsOrderedByAssetToken(
                    start, end,
                    onlyATandP1,
                    filterOnlyValid,
                    filterOnlyInvalid, 
                    filterUserID, 
                    filterLockID, 
                    filterAssetTag, 
                    filterCustomerTag, 
                    sortAscending);
            }
            else if (sortColumn == AuditTrailsSortColumns.Customer)
            {
                return MockDB.Instance.CreateRetriveAuditTrailsOrderedByCustomerToken(
                    start, end,
                    onlyATandP1,
                    filterOnlyValid,
                    filterOnlyInvalid,
                    filterUserID, 
                    filterLockID, 
                    filterAssetTag, 
                    filterCustomerTag, 
                    sortAscending);
            }
            else if (sortColumn == AuditTrailsSortColumns.Status)
            {
                return MockDB.Instance.CreateRetriveAuditTrailsOrderedByAccessTypeToken(
                    start, end, 
                    onlyATandP1,
                    filterOnlyValid,
                    filterOnlyInvalid,
                    filterUserID,
                    filterLockID, 
                    filterAssetTag, 
                    filterCustomerTag, 
                    sortAscending);
            }
            else
            {
                return MockDB.Instance.CreateRetriveAuditTrailsOrderedByAccessTimeToken(
                    start, end, 
                    onlyATandP1,
                    filterOnlyValid,
                    filterOnlyInvalid, 
                    filterUserID,
                    filterLockID, 
                    filterAssetTag, 
                    filterCustomerTag, 
                    sortAscending);
            }
        }

        /// <summary>
        /// Retrieves the specific audit trails from the local database, 
        /// given a query token created by <see cref="GetAuditTrailsQueryToken"/>.
        /// </summary>
        /// <param name="retrieveToken">The retrieve token.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        public IList<IAuditEvent> GetAuditTrails(
            MockDB.IRetrieveAuditTrailsToken retrieveToken, 
            int offset, 
            int count, 
            CancellationToken cancellationToken)
        {
            // Paging comes from the token. The same token can be called again with a growing
            // offset, as PerformExport does.
            return retrieveToken.GetAuditTrails(offset, count, cancellationToken);
        }

        /// <summary>
        /// Gets a value indicating whether there exists audit trail events in the local database that need to be uploaded to the main database.
        /// </summary>
        /// <returns>
        /// True if there are audit trail events that have been recorded by the local station since the last upload was processed.
        /// </returns>
        public bool HasLocalAuditTrailsToUpload()
        {
            // This is read under the same lock that guards the upload flag, so the check does not
            // overlap a start request.
            lock (_synchObject)
            {
                return MockLocalDB.Instance.HasAuditTrailsToUpload();
            }
        }


        /// <summary>
        /// Begins the uploading of unprocessed audit trails from the local DB to the main remote DB.
        /// If the operation is already in progress, no action is taken and no exception is thrown.
        /// </summary>
        public void BeginUploadingAuditTrails()
        {
            #region Log and ignore if not connected
            bool doStart = false;
            // This is checked before taking the lock, so a request made while disconnected neither
            // starts an upload nor changes the in-progress flag.
            if (!RemoteConnectionMonitor.Instance.IsConnected)
            {
                Logging.Log.LogWarning("AuditTrailsProvider", "A request to begin uploading audit trails to the remote database was ignored because the remote database connection is not available at this time.");
                return;
            }
            #endregion

            #region Check for Upload in Progress (and potentially Start if not)
            // The flag is tested and set under one lock, so at most one upload worker is ever
            // queued at a time. A repeated request only logs a warning.
            lock (_synchObject)
            {
                if (!_isUploading)
                {
                    // begin the upload
                    doStart = true;
                    _isUploading = true;
                }
                else
                {
                    // log an error (operation already in progress)
                    Logging.Log.LogWarning("AuditTrailsProvider", "A request to begin uploading audit trails to the remote database was ignored because another operation is already in progress.");
                }
            }
            #endregion

            #region Schedule Asynchronous Upload
            if (doStart)
            {
                Logging.Log.LogMessage("AuditTrailsProvider", "A request to begin uploading audit trails to the remote database was scheduled.");
                ThreadPool.QueueUserWorkItem(this.UploadAuditTrails);
                // Raised after queuing, so listeners already see IsUploadingAuditTrails() return
                // true.
                this.RaiseStateChangedEvent();
            } 
            #endregion
        }


        /// <summary>
        /// Gets a value indicating whether the provider is currently uploading audit trail events from the local database to the main database.
        /// </summary>
        /// <returns>
        /// True if there is an operation in progress where audit trail events are being copied from the local database to the main database, false otherwise.
        /// </returns>
        public bool IsUploadingAuditTrails()
        {
            lock (_synchObject)
            {
                return _isUploading;
            }
        }
        #endregion

        #region Private Methods
        private IUser GetUserForAuditEvent(IFobInfo fob, DateTimeOffset accessTime)
        {
            // Only AutoTraq fobs known to the fob provider can have an assigned user. Any other
            // fob gives null.
            if (!(fob is IAutoTraqFob))
            {
                return null;
            }

            if (!FobsInfoProvider.Current.HasFob(fob))
            {
                return null;
            }

            // The user is the one assigned to the fob at the access time, not the current holder.
            IAutoTraqFobSettings fobSettings = FobsInfoProvider.Current.GetFobSettings((IAutoTraqFob)fob, accessTime);

            return (fobSettings != null ? fobSettings.AssignedUser : null);
        }

        // call this when processing events to validate lock's rt/zn # against events fob rt/zn #'s
        private IAuditEvent CheckForBadRoute(IAuditEvent evt, ILock lockInfo, Action<string> logAction)
        {
            string debug_logMessage = "Performing bad-route check on event " + evt.EventID;

            if (evt.AccessFob.IsAutotraq()) // may already be known but whatever
            {
                IAutoTraqLockInformation atLockInfo = lockInfo as IAutoTraqLockInformation;
                if (atLockInfo != null)
                {
                    debug_logMessage += ": lock " + lockInfo.LockID + " has sales rt # " + atLockInfo.SalesRouteNumber + " and zone rt # " + atLockInfo.ZoneRouteNumber + " and was accessed by autotraq fob (" + evt.AccessFob + ") ";
                    // The fob is checked only when the lock has a nonzero number of the kind that
                    // matches the fob: sales route for route fobs, zone for zone fobs.
                    if ((atLockInfo.SalesRouteNumber != 0 && evt.AccessFob.IsRoute()) || (atLockInfo.ZoneRouteNumber != 0 && evt.AccessFob.IsZone()))
                    {
                        // need to make sure we check the FOB's settings as of the event's access date..

                        IAutoTraqFobSettings fobInfo = FobsInfoProvider.Current.GetFobSettings((IAutoTraqFob)evt.AccessFob, evt.AccessTime);
                        // The fob's settings are taken as of the access time. A fob route number
                        // of 0 means unknown, and the access is treated as a valid route.
                        if (fobInfo != null && fobInfo.RouteNumber != 0)
                        {
                            debug_logMessage += " with route number " + fobInfo.RouteNumber + " so checking ";
                            // note, route-number == 0 is considered as a 'null' or 'unknown' route, and we should consider all events valid regardless of the FOB route #
                            if (evt.AccessFob.IsZone() && atLockInfo.ZoneRouteNumber != 0 && atLockInfo.ZoneRouteNumber != fobInfo.RouteNumber)
                            {
                                debug_logMessage += " revealed that the access was bad because the fob was a zone fob, and the lock's zone # was different than the fobs!";
                                // this access was invalid..
                                evt = AuditTrailFactory.CreateEvent(evt.AccessTime, evt.AccessFob, evt.AccessedLock, evt.AccessType | AccessType.BadRoute, evt.User, evt.PreProcessingInfo);
                            }
                            else if (evt.AccessFob.IsRoute() && atLockInfo.SalesRouteNumber != 0 && atLockInfo.SalesRouteNumber != fobInfo.RouteNumber)
                            {
                                debug_logMessage += " revealed that the access was bad because the fob was a route fob, and the lock's sales # was different than the fobs!";
                                evt = AuditTrailFactory.CreateEvent(evt.AccessTime, evt.AccessFob, evt.AccessedLock, evt.AccessType | AccessType.BadRoute, evt.User, evt.PreProcessingInfo);
                            }
                            else
                            {
                                debug_logMessage += " - revealed a valid access!";
                            }
                        }
                        else
                        {
                            debug_logMessage += " with no route number specified (set to 0) - so the event is considered valid route!";
                        }
                    }
                    else
                    {
                        debug_logMessage += " but we're not checking the fob's route number because the lock has both route numbers disabled (set to 0)";
                    }
                }
                else
                {
                    debug_logMessage += " but we're not checking the fob's route number because the lock has both route numbers disabled (set to 0)";
                }
            }
            else
            {
                debug_logMessage += ": not needed, the access fob (" + evt.AccessFob + ") is not auto-traq";
            }

            // Failures inside the log callback are swallowed so that logging can never stop the
            // event from being processed.
            if (logAction != null)
            {
                try
                {
                    logAction(debug_logMessage);
                }
                catch { }
            }


            // The input event comes back unchanged when the fob is not AutoTraq, when the lock has
            // no AutoTraq route data, or when the route numbers match or are 0.
            return evt;
        }

        private void UploadAuditTrails(object state)
        {
            // get the list of all audit trails from the local DB
            MockDB.IBulkInsertAuditTrailsToken retrieveToken = null;
            AuditTrailsAutoPrintJob printJob = null;
            int currentItemIndex = -1;
            Guid currentItemID = Guid.Empty;

            try
            {
                IList<IAuditEvent> events = MockLocalDB.Instance.GetAuditTrails();
                retrieveToken = MockDB.Instance.GetBulkInsertAuditTrails();

                #region AutoPrint Option
                if (StationSettings.CurrentSettings.AutoPrint)
                {
                    Log(5, "AutoPrint option is enabled for this station - starting an auto print job.");

                    printJob = new AuditTrailsAutoPrintJob("Audit Trails AutoPrint");
                }
                #endregion

                // Local events arrive as groups: a top event followed by its non-top detail
                // events. Each pass handles one group, and the index moves past the top event and
                // all of its details together.
                for (
                    int i = 0; 
                    i < events.Count; 
                    )
                {
                    // if the top item is non-top event, it must be an old event and the database was just updated to include CPT details..
                    // -- discard these since we need the lock information included with these events..
                    currentItemIndex = i;
                    currentItemID = events[currentItemIndex].EventID;

                    AutoTraq.DBO.CustomAuditEventPreProcessingInfo preProcInfo = events[i].PreProcessingInfo as AutoTraq.DBO.CustomAuditEventPreProcessingInfo;
                    // Non-top events that come before any top event have no top event to take lock
                    // information from. They are deleted from the local database and never
                    // uploaded.
                    while (i < events.Count && !preProcInfo.IsTop)
                    {
                        currentItemIndex = i;
                        currentItemID = events[currentItemIndex].EventID;

                        Log(5, "Processing AuditTrailsEvent #" + i + ": " + events[i].EventID + " -> DELETED because it was old and non-top event");
                        System.Console.WriteLine("[DEBUG] AuditTrails Processing event #{0}: {1} -> DELETED because it was old and non-TopElement", i, events[i].EventID);

                        MockLocalDB.Instance.DeleteAuditTrailEvent(events[i].EventID);
                        i++;
                        if (i == events.Count)
                        {
                            break;
                        }
                        preProcInfo = events[i].PreProcessingInfo as AutoTraq.DBO.CustomAuditEventPreProcessingInfo;
                    }

                    // Now that we have a top element, get the lines below it until the next top element..
                    // those are details that go below the top event, so when we're done with that we can determine the next event as [top + (nextIndex - topIndex)]
                    int tempIndx = i + 1;
                    List<IAuditEvent> otherEvents = new List<IAuditEvent>();
                    if (tempIndx < events.Count)
                    {
                        preProcInfo = events[tempIndx].PreProcessingInfo as AutoTraq.DBO.CustomAuditEventPreProcessingInfo;
                        while (tempIndx < events.Count && !preProcInfo.IsTop)
                        {
                            // Get it..
                            otherEvents.Add(events[tempIndx]);
                            tempIndx++;
                            if (tempIndx == events.Count)
                            {
                                break;
                            }
                            preProcInfo = events[tempIndx].PreProcessingInfo as AutoTraq.DBO.CustomAuditEventPreProcessingInfo;
                        }
                    }


                    // This is false when every remaining event was a leading non-top event that
                    // was just deleted. In that case nothing is left to upload.
                    if (i < events.Count)
                    {
                        // This event is a top-event, first check if the it's lock is in database
                        bool lockExists = LockInfoProvider.Current.CheckLockInActiveService(events[i].AccessedLock, events[i].AccessTime);
                        // A lock that is not in active service at the event time is put into
                        // service only from this event's own data.
                        if (!lockExists)
                        {
                            // this event creates the lock. if it is a valid access, the lock gets marked in-service
                            // and the zone and route fobs are set accordingly, so the lock is OK to be uploaded..
                            ILock newLock = events[i].AccessedLock;
                            // Only a valid access can put a new lock into service, because its
                            // route and zone fob data is used as the lock's service record. For an
                            // invalid access, neither the top event nor its details are inserted,
                            // but all of them are still deleted locally below.
                            if (events[i].AccessType.HasFlag(AccessType.Valid))
                            {
                                retrieveToken.NotifyComment(string.Format("LockInfo: [{0}] ... NEW LOCK; this is AT event so we can just use this info to add lock to DB", newLock));

                                LockInfoProvider.Current.MarkLockInServiceAndEnsureFobsUpdated(events[i].AccessedLock, events[i].AccessedLock.RouteFob, events[i].AccessedLock.ZoneFob, events[i].AccessTime);

                                // get user who accessed the lock
                                IUser lockUser = GetUserForAuditEvent(events[i].AccessFob, events[i].AccessTime);

                                #region Check for BadRoute
                                IAuditEvent evt = CheckForBadRoute(events[i], newLock, retrieveToken.NotifyComment);
                                // The bad-route result is rebuilt so that it carries the user who
                                // held the fob at the access time.
                                evt = AuditTrailFactory.CreateEvent(evt.AccessTime, evt.AccessFob, evt.AccessedLock, evt.AccessType, lockUser, evt.PreProcessingInfo);
                                #endregion

                                if (retrieveToken.InsertAuditTrailEvent(evt, lockUser))
                                {
                                    if (printJob != null)
                                    {
                                        printJob.AddLineItem(evt);
                                    }
                                }

                                // For a new lock, the detail events are never inserted. They are
                                // only deleted locally with the top event.
                                Log(5, "Checking lock information for top AuditTrailsEvent #" + i + ": " + events[i].EventID + " for NEW lock -> lock will be added; " + otherEvents.Count + " non-top events will be discarded..");

                                System.Console.WriteLine("[DEBUG] AuditTrails Processing Top-Element event #{0}: {1} for new lock -> {2} non-top events will be discarded!", i, events[i].EventID, otherEvents.Count);
                            }
                            else
                            {
                                // the fob information of an invalid access can't be trusted, so the event is not added
                                retrieveToken.NotifyComment(string.Format("LockInfo: [{0}] ... NEW LOCK; this AT event access was not VALID so we can't add the lock to DB because fob info can't be trusted", newLock));

                                Log(5, "Checking lock information for top AuditTrailsEvent #" + i + ": " + events[i].EventID + " event is not a valid access; the lock appears NEW but event can't be trusted -> lock will NOT be added; " + otherEvents.Count + " non-top events will be discarded..");

                                System.Console.WriteLine("[DEBUG] AuditTrails Processing Top-Element event #{0}: {1} for new lock and {2} non-top events will be discarded because access was NOT valid!", i, events[i].EventID, otherEvents.Count);
                            }
                        }
                        else
                        {
                            // This event will need to be inserted into the main DB.
                            // we have to still check to make sure that the lock already existing in the DB matches the fob
                            // information from the event.. 
                            // get the lock info to check
                            ILock lockinf = LockInfoProvider.Current.GetLockInformation(events[i].AccessedLock.LockID, events[i].AccessTime);

                            retrieveToken.NotifyComment(string.Format("LockInfo: [{0}] ... OLD LOCK; this is AT event so we need to check whether the lock needs to be updated..", lockinf));

                            // see if the lock doesn't have the right fob settings; if so, update the lock to match info from this event
                            #region Fix the Lock's MarkInService / RouteAndZoneFob Info
                            if ((events[i].AccessedLock.RouteFob != lockinf.RouteFob
                                || events[i].AccessedLock.ZoneFob != lockinf.ZoneFob)
                                && events[i].AccessType.HasFlag(AccessType.Valid))
                            {
                                Log(5, "Checking lock information for top AuditTrailsEvent #" + i + ": " + events[i].EventID + " event was a valid access and the lock service history (rt/zn fob information) will be updated.. ");

                                LockInfoProvider.Current.MarkLockInServiceAndEnsureFobsUpdated(lockinf, events[i].AccessedLock.RouteFob, events[i].AccessedLock.ZoneFob, events[i].AccessTime);
                            }
                            else if(events[i].AccessType.HasFlag(AccessType.Valid))
                            {
                                Log(5, "Checking lock information for top AuditTrailsEvent #" + i + ": " + events[i].EventID + " lock doesn't need updating (in service and rt/zn fobs information matches).. ");

                                System.Console.WriteLine("[DEBUG] AuditTrails Processing Top-Element event #{0}: {1} lock doesn't need updating.. ", i, events[i].EventID);

                            }
                            else
                            {
                                Log(5, "Checking lock information for top AuditTrailsEvent #" + i + ": " + events[i].EventID + " event is not a valid access so lock cannot be updated based on this information.. ");

                                System.Console.WriteLine("[DEBUG] AuditTrails Processing Top-Element event #{0}: {1} is not a valid access so lock cannot be updated.. ", i, events[i].EventID);

                            }
                            #endregion

                            // get user who accessed the lock
                            IUser lockUser = GetUserForAuditEvent(events[i].AccessFob, events[i].AccessTime);

                            #region Check for BadRoute
                            // The bad-route check uses the stored lock information as of the event
                            // time, not the lock data carried in the event.
                            IAuditEvent evt = CheckForBadRoute(events[i], lockinf, retrieveToken.NotifyComment);
                            // The inserted event refers to the stored lock information rather than
                            // the lock recorded with the event.
                            evt = AuditTrailFactory.CreateEvent(evt.AccessTime, evt.AccessFob, lockinf, evt.AccessType, lockUser, evt.PreProcessingInfo);
                            #endregion

                            // Now we can add this event..
                            if (retrieveToken.InsertAuditTrailEvent(evt, lockUser))
                            {
                                if (printJob != null)
                                {
                                    printJob.AddLineItem(evt);
                                }

                                Log(5, "Processing top AuditTrailsEvent #" + i + ": " + events[i].EventID + " for already existing lock -> EVENT ADDED --> " + otherEvents.Count + " non-top-events to be checkked..");

                                System.Console.WriteLine("[DEBUG] AuditTrails Processing Top-Element event #{0}: {1} for already existing lock -> EVENT ADDED --> {2} non-top events to be checked..", i, events[i].EventID, otherEvents.Count); 


                                // and process all the others..
                                for (int x = otherEvents.Count - 1; x >= 0; x--)
                                {
                                    // Since the other events can happen AFTER a lock was placed into service again,
                                    // we need to use the other event's time stamps for the lock info..
                                    lockinf = LockInfoProvider.Current.GetLockInformation(otherEvents[x].AccessedLock.LockID, otherEvents[x].AccessTime);
                                    if (lockinf == null)
                                    {
                                        Log(5, "Processing non-top AuditTrailsEvent #" + (i + x + 1) + "(" + (i) + "." + x + "): " + otherEvents[x].EventID + " for lock " + otherEvents[x].AccessedLock.LockID + " but the lock doesn not appear to have been in service when this event happend --> stop here; discard remaining " + x + " non-top-events.. ");

                                        System.Console.WriteLine("[DEBUG] AuditTrails Processing non-Top-Element event #{0}: {1} for lock " + otherEvents[x].AccessedLock.LockID + " but the lock doesn not appear to have been in service when this event happend --> stop here; discard the rest of the non-top-events..", x, otherEvents[x].EventID);

                                        break;
                                    }

                                    // get the user who accessed this part of the event
                                    lockUser = GetUserForAuditEvent(otherEvents[x].AccessFob, otherEvents[x].AccessTime);

                                    #region Check for BadRoute
                                    evt = CheckForBadRoute(otherEvents[x], lockinf, retrieveToken.NotifyComment);
                                    evt = AuditTrailFactory.CreateEvent(evt.AccessTime, evt.AccessFob, lockinf, evt.AccessType, lockUser, evt.PreProcessingInfo);
                                    #endregion

                                    if (!retrieveToken.InsertAuditTrailEvent(evt, lockUser))
                                    {
                                        Log(5, "Processing non-top AuditTrailsEvent #" + (i + x + 1) + "(" + (i) + "." + x + "): " + otherEvents[x].EventID + " for already existing lock -> EVENT AREADY IN DB --> stop here; discard remaining " + x + " non-top-events.. ");

                                        System.Console.WriteLine("[DEBUG] AuditTrails Processing non-Top-Element event #{0}: {1} for already existing lock -> EVENT AREADY IN DB --> stop here; discard the rest of the non-top-events..", x, otherEvents[x].EventID);

                                        break;
                                    }

                                    if (printJob != null)
                                    {
                                        printJob.AddLineItem(evt);
                                    }

                                    Log(5, "Processing non-top AuditTrailsEvent #" + (i + x) + "(" + (i) + "." + x + "): " + otherEvents[x].EventID + " for already existing lock -> EVENT ADDED --> keep going; " + x + " non-top events remaining..");

                                    System.Console.WriteLine("[DEBUG] AuditTrails Processing non-Top-Element event #{0}: {1} for already existing lock -> EVENT ADDED --> keep going..", x, otherEvents[x].EventID);


                                }
                            } else
                            {
                                // This event should not be inserted since this is a duplicate.
                                // Log this information..

                                Log(5, "Processing top AuditTrailsEvent #" + i + ": " + events[i].EventID + " for already existing lock -> EVENT ALREADY IN DB --> " + otherEvents.Count + " non-top events will be discarded!");

                                System.Console.WriteLine("[DEBUG] AuditTrails Processing Top-Element event #{0}: {1} for already existing lock -> EVENT ALREADY IN DB --> {2} non-top events will be discarded!", i, events[i].EventID, otherEvents.Count);

                            }

                        }

                        // in either case, we can delete the event we processed now..
                        Log(5, "Processed top AuditTrailsEvent #" + i + ": " + events[i].EventID + " -> DELETED");
                        System.Console.WriteLine("[DEBUG] AuditTrails Processed event #{0}: {1} -> DELETED", i, events[i].EventID);
                        MockLocalDB.Instance.DeleteAuditTrailEvent(events[i].EventID);


                        // also delete the other events that were parsed
                        for (int x = 0; x < otherEvents.Count; x++) {
                            Log(5, "Processed non-top AuditTrailsEvent #" + (i + x + 1) + "(" + (i) + "." + x + "): " + otherEvents[x].EventID + " -> DELETED");
                            System.Console.WriteLine("[DEBUG] AuditTrails Processed event #{0}: {1} -> DELETED", x, otherEvents[x].EventID);
        
                            MockLocalDB.Instance.DeleteAuditTrailEvent(otherEvents[x].EventID);        
                        }
                    } // if (i < events.Count)

                    // point to next event..
                    i += 1 + otherEvents.Count;
                } // for
            }
            catch (Exception x)
            {
                Log(1, "Error uploading audit trail events (happend on index " + currentItemIndex + ", event id #" + currentItemID + ": " + Logging.Log.LinePrintException(x));
                RaiseUploadErrorEvent();
            }
            finally
            {
                #region Auto-Stop Printing
                // Any auto-print job is stopped on every exit path, including errors, so printing
                // of the items already added can finish.
                if (printJob != null)
                {
                    printJob.StopPrinting();
                } 
                #endregion

                if (retrieveToken != null)
                {
                    try { retrieveToken.Dispose(); }
                    catch { }
                }


                // The flag is cleared only here, when the worker ends, so a new upload can start
                // only after this one is fully done.
                lock (_synchObject)
                {
                    // this operation is done processing audit trails
                    _isUploading = false;
                }

                // Listeners are told that the upload has ended, on success and on failure.
                this.RaiseStateChangedEvent();
            }
        }

        
        /// <summary>
        /// Exports the audit trails.
        /// </summary>
        /// <param name="exportProvider">The export provider.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="onlyATandP1">if set to <c>true</c> [ot andp1].</param>
        /// <param name="filterValid">if set to <c>true</c> [filter valid].</param>
        /// <param name="filterInvalid">if set to <c>true</c> [filter invalid].</param>
        /// <param name="filterUserID">The filter user ID.</param>
        /// <param name="filterLockID">The filter lock ID.</param>
        /// <param name="filterAsset">The filter asset.</param>
        /// <param name="filterCustomer">The filter customer.</param>
        /// <param name="sortColumn">The sort column.</param>
        /// <param name="sortAscending">if set to <c>true</c> [sort ascending].</param>
        /// <returns></returns>
        public ExportOperation ExportAuditTrails(
            AuditTrailsExportProviderBase exportProvider,
            DateTimeOffset startDate,
            DateTimeOffset endDate,
            bool onlyATandP1,
            bool filterValid,
            bool filterInvalid,
            Guid? filterUserID,
            int? filterLockID,
            string filterAsset,
            string filterCustomer,
            AuditTrailsSortColumns sortColumn,
            bool sortAscending)
        {
            // first, perform export count to generate an operation
            if (_currentExportOperation != null)
            {
                Logging.Log.LogError("AuditTrailsProvider", "Error processing export request - an export operation is already in progress (ID = {0})", _currentExportOperation);
                throw new InvalidOperationException(string.Format("An export operation is already in progress: ID = {0}", _currentExportOperation));
            }

            // If counting fails, the count is left at -1 and the operation is still created and
            // queued.
            int auditTrailsCount = -1;
            try { auditTrailsCount = GetAuditTrailsCount(startDate, endDate, onlyATandP1, filterValid, filterInvalid, filterUserID, filterLockID, filterAsset, filterCustomer); }
            catch (Exception xe)
            {
                Logging.Log.LogError("AuditTrailsProvider", "Error getting number of audit events to export: {0}", Logging.Log.LinePrintException(xe));
            }

            // The filters are saved on the operation because the worker thread reads them back
            // from it, not from these parameters.
            ExportOperation retOperation = ExportOperation.Create(auditTrailsCount);

            #region Save Export Parameters
            retOperation.StartDate = startDate;
            retOperation.EndDate = endDate;
            retOperation.SetExportOption("OrderAscending", sortAscending);
            retOperation.SetExportOption("OrderByField", sortColumn);
            retOperation.SetExportOption("OnlyATAndP1", onlyATandP1);
            retOperation.SetExportOption("FilterValid", filterValid);
            retOperation.SetExportOption("FilterInvalid", filterInvalid);
            retOperation.SetExportOption("FilterUserID", filterUserID);
            retOperation.SetExportOption("FilterLockID", filterLockID);
            retOperation.SetExportOption("FilterAssetTag", filterAsset);
            retOperation.SetExportOption("FilterCustomerTag", filterCustomer);
            #endregion

            // The field is set before the work item is queued, so the worker always finds the
            // operation it was started for.
            _currentExportOperation = retOperation;
            ThreadPool.QueueUserWorkItem(this.PerformExport, exportProvider);

            return retOperation;
        }


        /// <summary>
        /// Performs the export of audit trails from the local database to the given export provider output file.
        /// </summary>
        /// <param name="packedProvider">The export provider.</param>
        private void PerformExport(object packedProvider)
        {
            // A provider of another type makes the worker return at once, without any start or
            // finish notification and without clearing the current operation.
            AuditTrailsExportProviderBase provider = packedProvider as AuditTrailsExportProviderBase;
            if (provider == null)
            {
                return;
            }

            ExportResult result = ExportResult.FatalError;

            try
            {
                provider.NotifyExportStarted(_currentExportOperation);
                bool continueExport = true;

                AuditTrailsSortColumns orderBy = AuditTrailsSortColumns.AccessTime;
                // The option is stored boxed, so its type is checked before unboxing. Ordering by
                // access time is the default.
                if (_currentExportOperation.GetExportOption("OrderByField") is AuditTrailsSortColumns)
                {
                    orderBy = (AuditTrailsSortColumns)_currentExportOperation.GetExportOption("OrderByField");
                }
                bool onlyATandP1 = _currentExportOperation.GetBooleanExportOption("OnlyATAndP1", false);
                bool filterValid = _currentExportOperation.GetBooleanExportOption("FilterValid", false);
                bool filterInvalid = _currentExportOperation.GetBooleanExportOption("FilterInvalid", false);
                Guid? userID = (Guid?)_currentExportOperation.GetExportOption("FilterUserID");
                int? lockID = (int?)_currentExportOperation.GetExportOption("FilterLockID");
                string asset = (string)_currentExportOperation.GetExportOption("FilterAssetTag");
                string customer = (string)_currentExportOperation.GetExportOption("FilterCustomerTag");
                // When no ordering option is stored, the export sorts ascending by default.
                bool ascending = _currentExportOperation.GetBooleanExportOption("OrderAscending", true);

                using (MockDB.IRetrieveAuditTrailsToken token = GetAuditTrailsQueryToken(_currentExportOperation.StartDate, _currentExportOperation.EndDate, onlyATandP1, filterValid, filterInvalid, userID, lockID, asset, customer, orderBy, ascending))
                {
                    // Items are fetched in pages of up to 1000. The offset moves by the number of
                    // items actually returned. Example: 2500 items are read as 1000, 1000 and 500.
                    // With the count unknown (-1) the pages are read until one comes back empty.
                    for (int itemIndex = 0; (_currentExportOperation.AvailableItemsCount < 0 || itemIndex < _currentExportOperation.AvailableItemsCount) && continueExport != false; )
                    {
                        IList<IAuditEvent> items = token.GetAuditTrails(itemIndex, 1000, provider.CancellationToken);
                        // A cancelled read returns no (or not all) items, so the offset would stop moving.
                        provider.CancellationToken.ThrowIfCancellationRequested();
                        foreach (IAuditEvent item in items)
                        {
                            // export current item
                            if (!provider.ProcessExportedItem(_currentExportOperation, item))
                            {
                                continueExport = false;
                                break;
                            }
                        }

                        if (items.Count == 0)
                        {
                            break;
                        }

                        itemIndex += items.Count;
                    }
                }

                // finish the current export operation
                result = continueExport ? ExportResult.Success : ExportResult.Cancel;
            }
            catch (OperationCanceledException )
            {
                result = ExportResult.Cancel;
            }
            catch (Exception)
            {
                result = ExportResult.Error;
            }
            finally
            {
                // The provider is always told the outcome, and the operation is then cleared so a
                // new export can start.
                provider.NotifyExportFinished(_currentExportOperation, result);
                _currentExportOperation = null;
            }
        }
        #endregion

        #endregion

        #region Internal Methods
        /// <summary>
        /// Builds numEvents valid access events on one lock, using random active fobs at random
        /// times, and runs them through the same lock and bad-route checks as the upload. Insert
        /// failures are swallowed. The return value is the number of events generated, not the
        /// number inserted.
        /// </summary>
        internal int GenerateDummyAuditTrails(Guid sessionID, int numEvents, ILock accessedLock, IAutoTraqFob uploadFob, DateTimeOffset startDate, DateTimeOffset endDate)
        {
            MockDB.IBulkInsertAuditTrailsToken retrieveToken = null;

            List<IFobInfo> someFobs = new List<IFobInfo>(FobsInfoProvider.Current.GetActiveFobs());
            List<IAuditEvent> data = new List<IAuditEvent>();

            // The whole-day count is truncated. Example: a range of 2.9 days gives 2, so events
            // fall on day offsets 0 or 1 from startDate.
            int days = (int)(endDate - startDate).TotalDays;
            Random rnd = new Random();
            int i = 0;

            while (i < numEvents)
            {
                for (int j = 0; j < 10 && i < numEvents; i++, j++)
                {

                    int dayNum = rnd.Next(days);
                    // The minute offset runs from 0 to 479 and is added to startDate's own time of
                    // day. Example: 125 gives +2 hours +5 minutes.
                    int minNum = rnd.Next(8 * 60); // 8 hour day in minutes
                    DateTimeOffset time = startDate.AddDays(dayNum).AddHours(minNum / 60).AddMinutes(minNum % 60);

                    // This needs at least one active fob, because Next(0) returns 0 and indexing
                    // an empty list throws.
                    IFobInfo fob = someFobs[rnd.Next(someFobs.Count)];

#pragma warning disable 612
                    AccessType accessFlags = AccessType.Valid;
#pragma warning restore 612

                    // Every generated event is marked as a top event, so each one stands alone
                    // with no details.
                    CustomAuditEventPreProcessingInfo preProcInfo = new CustomAuditEventPreProcessingInfo(
                        sessionID,
                        uploadFob,
                        DateTimeOffset.Now,
                        true,
                        PeldaZo.Cradle.AuditTrails.AccessTimestampType.Unknown,
                        new byte[4],
                        time,
                        accessFlags);

                    IAuditEvent evt = AutoTraq.DBO.AuditTrailFactory.Instance.CreateEvent(
                        time,
                        fob,
                        accessedLock,
                        accessFlags,
                        preProcInfo);

                    data.Add(evt);
                }
            }

            try
            {
                retrieveToken = MockDB.Instance.GetBulkInsertAuditTrails();

                for (int indx = 0; indx < data.Count; indx++)
                {
                    // (note: this is adapted from UploadAuditTrails())

                    // what lock is this in service as of this event's time?
                    bool lockExists = LockInfoProvider.Current.CheckLockInActiveService(data[indx].AccessedLock, data[indx].AccessTime);

                    if (!lockExists)
                    {
                        ILock newLock = data[indx].AccessedLock;
                        if (data[indx].AccessType == AccessType.Valid)
                        {
                            // get user who accessed the lock
                            IUser lockUser = GetUserForAuditEvent(data[indx].AccessFob, data[indx].AccessTime);

                            #region Check for BadRoute
                            IAuditEvent evt = CheckForBadRoute(data[indx], newLock, retrieveToken.NotifyComment);
                            #endregion

                            retrieveToken.InsertAuditTrailEvent(evt, lockUser);
                        }
                    }
                    else
                    {
                        ILock lockinf = LockInfoProvider.Current.GetLockInformation(data[indx].AccessedLock.LockID, data[indx].AccessTime);

                        // get user who accessed the lock
                        IUser lockUser = GetUserForAuditEvent(data[indx].AccessFob, data[indx].AccessTime);

                        #region Check for BadRoute
                        IAuditEvent evt = CheckForBadRoute(data[indx], lockinf, retrieveToken.NotifyComment);
                        #endregion

                        retrieveToken.InsertAuditTrailEvent(evt, lockUser);
                    }
                }
            }
            catch (Exception){ }
            finally
            {
                if (retrieveToken != null)
                {
                    try { retrieveToken.Dispose(); }
                    catch { }
                }
            }

            return data.Count;
        }
        #endregion

        #region Private Methods

        private void RaiseStateChangedEvent()
        {
            // new MELNERA WeakEvents Impl
            this.InvokeListenersForWeakEvent(
                0,
                new MELNERA.Events.WeakEventArgs(this, "AuditTrailsProviderStateChanged"));
        }

        private void RaiseUploadErrorEvent()
        {
            // new MELNERA WeakEvents Impl
            this.InvokeListenersForWeakEvent(
                1,
                new MELNERA.Events.WeakEventArgs(this, "AuditTrailsProviderUploadError"));
        }
        #endregion

        #region IWeakEventTarget Members

        public System.IComparable TargetFriendlyID
        {
            get { return "AuditTrailsProvider"; }
        }

        public void WeakEventNotification(MELNERA.Events.IWeakEventSource source, string eventName, MELNERA.Events.WeakEventArgs args)
        {
            System.Console.WriteLine(" ------ [AuditTrailsProvider] : notified that \"{0}\" ------------------------------- ", eventName);
        } 

        #endregion
    }
}
