/*
 * Handles the server side of activity lookup, licensing and backup-plan listing. Activity queries
 * run inside `_dbq.InDatabase` callbacks and copy their results out through locals. The
 * activation, refresh and trial methods share one shape: call a fresh `ArqService`, build an
 * `ArqLicense` from the same fourteen JSON fields, save it, reload it from the local file, then
 * announce it through `LicenseDidChange`. The Arq Premium storage location is created,
 * reconfigured, renamed or deleted along the way, and error code -2 from
 * `ArqPremiumStorageLocation` always means "none exists" rather than a failure. `RefreshLicense`
 * stops ProSync around the refresh and restarts it only if the refresh fails.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public partial class ArqServer : AgentDelegate, FenneDorConfigDelegate
    {
        /// <summary>
        /// Looks up one activity by UUID and fills in its highest error severity. It returns null
        /// with `error` set in two cases: when the query itself fails, the database's last error is
        /// used; when no row matches, the error has code -2. Only the first matching row is read.
        /// </summary>
        public Activity ActivityWithUUID(String theUUID, ref FError error)
        {
            Activity ret = null;
            // Results go into locals because C# does not let an anonymous method use a `ref`
            // parameter. They are copied into `error` after `InDatabase` returns.
            FError myError = null;
            _dbq.InDatabase(delegate (ArqDatabase db) {
                // The `using` block disposes the result set even when the callback returns early
                // from inside it.
                using (ArqResultSet rs = db.ExecuteQuery("SELECT * FROM activities WHERE uuid = ?", new List<Object> { theUUID }))
                {
                    if (rs == null)
                    {
                        myError = db.LastError();
                        return;
                    }
                    if (!rs.Next())
                    {
                        myError = new FError(GetErrorDomain(), -2, "activity " + theUUID + " not found");
                        return;
                    }
                    ret = new Activity(rs);
                }
                // The severity lookup runs after the result set is closed, but still inside the
                // same callback, so it reuses the open database handle.
                if (ret != null)
                {
                    FillMaxErrorSeverityForActivities(new List<Activity>() { ret }, db);
                }
            });
            // `error` is written only on failure. On success, the caller's existing value is left
            // as it was.
            if (ret == null)
            {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Returns active activities that are still running (`finished_time` is NULL) or were
        /// updated after the given date, ordered by row id, each with its highest error severity.
        /// For example, an activity that finished earlier but was updated after `theDateUtc` is
        /// included; one that finished and has not changed since is left out.
        /// </summary>
        public List<Activity> ActivitiesUnfinishedOrUpdatedSince(DateTime theDateUtc, ref FError error)
        {
            List<Activity> ret = new List<Activity>();
            FError myError = null;
            _dbq.InDatabase(delegate (ArqDatabase db) {
                // The date is passed as seconds since 1970 to match the stored `updated_time`
                // column. The comparison is strict, so a row updated exactly at `theDateUtc` and
                // already finished is excluded.
                using (ArqResultSet rs = db.ExecuteQuery("SELECT * FROM activities WHERE active = 1 AND (finished_time IS NULL OR updated_time > ?) ORDER BY id", new List<Object> { Dates.TimeIntervalSince1970(theDateUtc) }))
                {
                    if (rs == null)
                    {
                        myError = db.LastError();
                        return;
                    }
                    while (rs.Next())
                    {
                        ret.Add(new Activity(rs));
                    }
                    FillMaxErrorSeverityForActivities(ret, db);
                }
            });
            if (ret == null)
            {
                error = myError;
            }
            return ret;
        }

        /// <summary>
        /// Runs one MAX query per activity against `activity_errors` and stores the result on each
        /// `Activity` in place. It must be called with a database handle from inside an
        /// `InDatabase` callback, as both callers do.
        /// </summary>
        void FillMaxErrorSeverityForActivities(List<Activity> theActivities, ArqDatabase db)
        {
            foreach (Activity a in theActivities)
            {
                using (ArqResultSet rs = db.ExecuteQuery("SELECT MAX(severity) AS ms FROM activity_errors WHERE activity_uuid = ?", new List<Object> { a.UUID }))
                {
                    // MAX over zero rows still yields one row whose value is NULL. The
                    // `ColumnIsNull` check therefore leaves `MaxErrorSeverity` at its existing
                    // value for activities with no errors.
                    if (rs != null && rs.Next() && !rs.ColumnIsNull("ms"))
                    {
                        // The integer severity is cast straight to the enum, so the stored numbers
                        // must match `ActivityErrorSeverity` values.
                        a.MaxErrorSeverity = (ActivityErrorSeverity)rs.GetIntForColumn("ms");
                    }
                }
            }
        }

        /// <summary>
        /// Thin pass-through: a new `ArqService` is created for each call, and its result and error
        /// are returned unchanged.
        /// </summary>
        public JObject LicenseInfo(String theLicenseCode, ref FError error)
        {
            ArqService arqService = new ArqService();
            return arqService.LicenseInfo(theLicenseCode, ref error);
        }

        /// <summary>
        /// Same pass-through pattern as `LicenseInfo`, with no local state touched.
        /// </summary>
        public JObject LastIncludedVersion(String theLicenseCode, ref FError error)
        {
            ArqService arqService = new ArqService();
            return arqService.LastIncludedVersion(theLicenseCode, ref error);
        }

        /// <summary>
        /// Activates a premium license code in a fixed order. It records any existing license for
        /// the account check, asks the service to activate, builds the license from the nested
        /// "license" object, rejects a different account, then saves and reloads the license. Next
        /// it creates or reuses the premium storage location, stores the credentials as that
        /// location's password, and finally notifies clients. Any failure after saving returns
        /// null, with the license file already written.
        /// </summary>
        public ArqLicense ActivateArqPremiumLicenseCode(String theLicenseCode, String theArqPremiumPassword, String theTwoFactorAuthenticationCode, ref FError error)
        {
            // Save an instance of ArqLicense which we can use to verify that the new license
            // is for the same account as an existing license.
            FError licenseLoadError = null;
            // A missing or unreadable existing license is only logged. Activation then continues
            // without the same-account check.
            ArqLicense existingLicense = ArqLicense.NewFromLocalFile(ref licenseLoadError);
            if (existingLicense == null)
            {
                log.Error("failed to parse existing license key: " + licenseLoadError.Description);
            }

            ArqService arqService = new ArqService();
            JToken licenseLoginJSON = arqService.ActivateArqPremiumLicenseCode(theLicenseCode, theArqPremiumPassword, theTwoFactorAuthenticationCode, ref error);
            if (licenseLoginJSON == null)
            {
                return null;
            }
            // The premium response nests the license under "license" and the storage credentials
            // under "arqPremiumCredentials", unlike the Arq 7 response, which is the license
            // object itself.
            JObject licenseJSON = licenseLoginJSON["license"] as JObject;
            // Arguments are read positionally, so their order must match the constructor's
            // parameter order. The same fourteen fields appear in every license-building call in
            // this class.
            ArqLicense newLicense = new ArqLicense(
                JObjects.IntValue(licenseJSON, "dataVersion"),
                JObjects.StringValue(licenseJSON, "emailAddress"),
                JObjects.StringValue(licenseJSON, "licenseType"),
                JObjects.StringValue(licenseJSON, "productCode"),
                JObjects.StringValue(licenseJSON, "licenseCode"),
                JObjects.DateValue(licenseJSON, "createdDate"),
                JObjects.StringValue(licenseJSON, "licenseKey"),
                JObjects.StringValue(licenseJSON, "licenseKey3"),
                JObjects.StringValue(licenseJSON, "licenseKey4"),
                JObjects.StringValue(licenseJSON, "computerSerial"),
                JObjects.BoolValue(licenseJSON, "isTrial"),
                JObjects.LongValue(licenseJSON, "expirationTime"),
                JObjects.DateValue(licenseJSON, "arq7UpdatesEndDate"),
                JObjects.StringValue(licenseJSON, "proComputerUUID")
            );


            JToken arqPremiumCredsJSON = licenseLoginJSON["arqPremiumCredentials"];

            if (existingLicense != null && !existingLicense.EmailAddress.ToLower().Equals(newLicense.EmailAddress.ToLower()))
            {
                error = new FError(GetErrorDomain(), -1, "The license code is for a different Arq Premium account. Please deactivate Arq's current license first.");
                return null;
            }

            // Save the license data file.
            if (!newLicense.Save(ref error))
            {
                return null;
            }

            //
            // Confirm that the new license got created.
            //
            newLicense = ArqLicense.NewFromLocalFile(ref error);
            if (newLicense == null)
            {
                // Should never happen.
                return null;
            }

            //
            // Create the Arq Premium storage location if necessary.
            //
            StorageLocation existingPremiumLocation = ArqPremiumStorageLocation(ref error);
            // Code -2 means no premium location exists yet, and a new one is built below. Any
            // other code is a load failure and aborts.
            if (existingPremiumLocation == null)
            {
                if (error.Code != -2)
                {
                    // Error loading.
                    return null;
                }
                // A newly built location starts active. A reused one keeps its current `Active`
                // value.
                existingPremiumLocation = new StorageLocation();
                existingPremiumLocation.Active = true;
            }
            // A fresh UUID is assigned even when an existing location is reused, so the saved row
            // always ends up with a new UUID.
            existingPremiumLocation.UUID = Strings.StringWithRandomUUID();
            existingPremiumLocation.HasPassword = true;
            existingPremiumLocation.Name = "Arq Cloud Storage";
            existingPremiumLocation.PlanType = "backup";
            existingPremiumLocation.ProviderType = ProviderType.ARQ_PREMIUM;
            // Username is set to the computer name. `DeactivateLicense` later treats a non-null
            // Username as a sign of a converted (non-trial) premium account.
            existingPremiumLocation.Username = Computer.Shared.Name;
            existingPremiumLocation.RegionName = arqPremiumCredsJSON["storageRegionName"].Value<String>();
            // For a bucketName of "b1", Path becomes "/b1/plans".
            existingPremiumLocation.Path = "/" + arqPremiumCredsJSON["bucketName"].Value<String>() + "/plans";
            // The saved instance returned here carries the database id. The secret below is keyed
            // by that id, so saving must come first.
            existingPremiumLocation = SaveStorageLocation(existingPremiumLocation, ref error);
            if (existingPremiumLocation == null)
            {
                return null;
            }
            // The "creds" string from the response is stored as the password for this location's
            // id. A failure here leaves the location saved without its secret.
            if (!Secret.NewPasswordForStorageLocationId(arqPremiumCredsJSON["creds"].Value<String>(), existingPremiumLocation.DbId.Value).Save(ref error))
            {
                return null;
            }

            //
            // Notify clients of license change.
            //
            if (!LicenseDidChange(newLicense, ref error))
            {
                // Should never happen since we wrote the license locally.
                return null;
            }

            // And finally.
            return newLicense;
        }

        /// <summary>
        /// Activates an Arq 7 license code. It builds the license from the response, then refuses
        /// it when this build is newer than the license's updates end date plus two days; in that
        /// case the code is deactivated again on the server and error -140 is returned. Otherwise
        /// it saves the license, sets the notify-after-expiration flag, removes any premium storage
        /// location, reloads the license and notifies clients.
        /// </summary>
        public ArqLicense ActivateArq7LicenseCode(String theLicenseCode, ref FError error)
        {
            // Used only for the notify-after-expiration flag, whose failure is logged rather than
            // returned.
            FError fError = null;

            ArqService arqService = new ArqService();
            JToken licenseLoginJSON = arqService.ActivateArq7LicenseCode(theLicenseCode, ref error);
            if (licenseLoginJSON == null)
            {
                return null;
            }
            JObject licenseJSON = licenseLoginJSON as JObject;
            // Save the license data file.
            ArqLicense arq7LicenseKeyData = new ArqLicense(
                JObjects.IntValue(licenseJSON, "dataVersion"),
                JObjects.StringValue(licenseJSON, "emailAddress"),
                JObjects.StringValue(licenseJSON, "licenseType"),
                JObjects.StringValue(licenseJSON, "productCode"),
                JObjects.StringValue(licenseJSON, "licenseCode"),
                JObjects.DateValue(licenseJSON, "createdDate"),
                JObjects.StringValue(licenseJSON, "licenseKey"),
                JObjects.StringValue(licenseJSON, "licenseKey3"),
                JObjects.StringValue(licenseJSON, "licenseKey4"),
                JObjects.StringValue(licenseJSON, "computerSerial"),
                JObjects.BoolValue(licenseJSON, "isTrial"),
                JObjects.LongValue(licenseJSON, "expirationTime"),
                JObjects.DateValue(licenseJSON, "arq7UpdatesEndDate"),
                JObjects.StringValue(licenseJSON, "proComputerUUID")
            );

            // Check update date.
            DateTime productBuildDate = BuildDate.FenneDorBuildDate;
            log.Debug("product date: " + productBuildDate.ToString());
            // A license with no updates end date skips the build-date check entirely.
            if (arq7LicenseKeyData.Arq7UpdatesEndDateUtc != null)
            {
                DateTime endDate = arq7LicenseKeyData.Arq7UpdatesEndDateUtc.Value;
                // `AddDays` throws when the result would pass `DateTime.MaxValue`. The empty catch
                // keeps the unpadded end date in that case.
                try
                {
                    // add two days so product date and updates end date can be on different sites (say local vs gmt time) and not cause false positives

                    endDate = endDate.AddDays(2);
                }
                catch (Exception)
                {
                }
                // Worked example: an end date at midnight on day 10 becomes midnight on day 12. A
                // build at 23:00 on day 11 is accepted, while a build at 01:00 on day 12 is
                // rejected.
                if (productBuildDate > endDate)
                {
                    // deactivate the just-activated license code
                    FError deactivateError = null;
                    // A failed server-side deactivation is only logged. Error -140 is still
                    // returned, and nothing has been saved locally at this point.
                    if (!arqService.DeactivateLicenseCode(arq7LicenseKeyData.LicenseCode, arq7LicenseKeyData.ComputerSerial, ref deactivateError))
                    {
                        log.Error("failed to deactivate just-activated license code: " + deactivateError?.ToString());
                    }
                    log.Debug("product date " + productBuildDate.ToString() + " is later than license's updates end date " + arq7LicenseKeyData.Arq7UpdatesEndDateUtc.Value.ToString());
                    String desc = "This version of Arq is not included with your license " + theLicenseCode + ". Either renew your license or download an older version of Arq.";
                    error = new FError(GetErrorDomain(), -140, desc);
                    // The license code is attached to the error's user info so callers can show or
                    // reuse it.
                    error.UserInfo.Put("licenseCode", theLicenseCode);
                    return null;
                }
            }

            if (!arq7LicenseKeyData.Save(ref error))
            {
                return null;
            }
            // set the notify-after-expiration flag
            if (!SetNotifyAfterExpiration(true, ref fError))
            {
                log.Error("failed to set notify-after-expiration flag: " + fError.Description);
            }

            //
            // If the user had previously activated Arq Premium w/a previous license, delete the Arq Premium storage location.
            //
            StorageLocation premLoc = ArqPremiumStorageLocation(ref error);
            if (premLoc == null)
            {
                // Not found is OK.
                if (error.Code != -2)
                {
                    return null;
                }
            }
            else
            {
                if (!DeleteStorageLocation(premLoc.DbId.Value, ref error))
                {
                    return null;
                }
            }

            //
            // Confirm that the new license got created.
            //
            arq7LicenseKeyData = ArqLicense.NewFromLocalFile(ref error);
            // Reloading makes the returned object match what was actually written to the local
            // file, not the in-memory copy built from the response.
            if (arq7LicenseKeyData == null)
            {
                // Should never happen.
                return null;
            }

            //
            // Notify clients of license change.
            //
            if (!LicenseDidChange(arq7LicenseKeyData, ref error))
            {
                // Should never happen since we wrote the license locally.
                return null;
            }

            // Done.
            return arq7LicenseKeyData;
        }

        /// <summary>
        /// Activates a legacy license from caller-supplied JSON without contacting the service. The
        /// license is built from "productCode", "licenseUser" and "licenseKey" plus a random UUID,
        /// then follows the same save, premium-location removal, reload and notify steps as
        /// `ActivateArq7LicenseCode`, minus the build-date check and flag.
        /// </summary>
        public ArqLicense ActivateLegacyLicenseJSON(JObject theLegacyLicenseJSON, ref FError error)
        {
            // Save the license data file.
            ArqLicense arqLicenseKeyData = new ArqLicense(
                true,
                JObjects.StringValue(theLegacyLicenseJSON, "productCode"),
                JObjects.StringValue(theLegacyLicenseJSON, "licenseUser"),
                JObjects.StringValue(theLegacyLicenseJSON, "licenseKey"),
                Strings.StringWithRandomUUID()
            );
            // Saving happens before the premium location is removed. A later failure leaves the
            // new license file in place.
            if (!arqLicenseKeyData.Save(ref error))
            {
                return null;
            }

            //
            // If the user had previously activated Arq Premium w/a trial license, delete the Arq Premium storage location.
            //
            StorageLocation premLoc = ArqPremiumStorageLocation(ref error);
            // As in the Arq 7 path, -2 means no premium location exists, and any other error
            // aborts.
            if (premLoc == null)
            {
                // Not found is OK.
                if (error.Code != -2)
                {
                    return null;
                }
            }
            else
            {
                if (!DeleteStorageLocation(premLoc.DbId.Value, ref error))
                {
                    return null;
                }
            }

            //
            // Confirm that the new license got created.
            //
            arqLicenseKeyData = ArqLicense.NewFromLocalFile(ref error);
            // The reloaded copy, not the constructed one, is what clients are notified with and
            // what is returned.
            if (arqLicenseKeyData == null)
            {
                // Should never happen.
                return null;
            }

            //
            // Notify clients of license change.
            //
            if (!LicenseDidChange(arqLicenseKeyData, ref error))
            {
                // Should never happen since we wrote the license locally.
                return null;
            }

            // Done.
            return arqLicenseKeyData;
        }

        /// <summary>
        /// Refreshes the local license from the service while ProSync is stopped. If ProSync was
        /// running and the refresh fails, it is restarted from the reloaded license. After a
        /// successful refresh this method does not restart it, and `_proSync` stays null unless
        /// something run during the refresh set it.
        /// </summary>
        public ArqLicense RefreshLicense(ref FError error)
        {
            ArqLicense arqLicense = ArqLicense.NewFromLocalFile(ref error);
            if (arqLicense == null)
            {
                return null;
            }

            // Stop ProSync during license refresh. Sometimes POSTing the Broker task result was getting a 502,
            // which a quick ProSync refresh fixed. Seemed to me that it would'be better if the task result POST
            // could wait in this case.
            bool restartProSync = false;
            if (_proSync != null)
            {
                // ProSync is stopped and the field cleared before the refresh. The finally block
                // can then tell whether anything started a new instance in the meantime.
                _proSync.Stop();
                _proSync = null;
                restartProSync = true;
            }
            ArqLicense newLicense = null;
            try
            {
                newLicense = RefreshLicenseWithProSyncStopped(arqLicense, ref error);
                // The return value is assigned to `newLicense` before the finally block runs, so
                // the finally block sees the refresh result.
                return newLicense;
            }
            finally
            {
                // A restart needs all three conditions: the refresh failed, ProSync had been
                // running, and no other code has assigned a new instance since.
                if (newLicense == null && restartProSync && _proSync == null)
                {
                    RestartProSyncAfterFailedRefresh();
                }
            }
        }

        /// <summary>
        /// Restarts ProSync from the license currently on disk. It does nothing when the license
        /// cannot be read or has no `ProComputerUUID`. A start failure is logged, and `_proSync` is
        /// left null.
        /// </summary>
        void RestartProSyncAfterFailedRefresh()
        {
            FError fError = null;
            // Reload in case refresh changed/activated something (notably computerSerial).
            ArqLicense arqLicense = ArqLicense.NewFromLocalFile(ref fError);
            if (arqLicense == null || arqLicense.ProComputerUUID == null)
            {
                return;
            }
            log.Info("restarting ProSync after failed license refresh");
            ProSync proSync = new ProSync(this, arqLicense);
            if (!proSync.Start(ref fError))
            {
                log.Error("failed to restart ProSync after failed license refresh: " + fError?.ToString());
                return;
            }
            // The field is assigned only after `Start` succeeds, so a failed start never leaves a
            // half-started instance in `_proSync`.
            _proSync = proSync;
        }

        /// <summary>
        /// Only a license with an email address is refreshed through the service; one without is
        /// returned unchanged with no network call. On success the refreshed license is validated,
        /// saved, announced through `LicenseDidChange`, and used to tidy the premium location's
        /// name.
        /// </summary>
        ArqLicense RefreshLicenseWithProSyncStopped(ArqLicense arqLicense, ref FError error)
        {
            if (arqLicense.EmailAddress != null)
            {
                ArqService arqService = new ArqService();
                ArqServiceTokenStore.Shared.ClearAccessToken();
                // update the license data file
                JToken refreshedLicenseLoginJSON = arqService.RefreshArqLicense(arqLicense, ref error);
                if (refreshedLicenseLoginJSON == null)
                {
                    return null;
                }
                JObject licenseJSON = refreshedLicenseLoginJSON as JObject;
                ArqLicense refreshedArqLicense = new ArqLicense(
                    JObjects.IntValue(licenseJSON, "dataVersion"),
                    JObjects.StringValue(licenseJSON, "emailAddress"),
                    JObjects.StringValue(licenseJSON, "licenseType"),
                    JObjects.StringValue(licenseJSON, "productCode"),
                    JObjects.StringValue(licenseJSON, "licenseCode"),
                    JObjects.DateValue(licenseJSON, "createdDate"),
                    JObjects.StringValue(licenseJSON, "licenseKey"),
                    JObjects.StringValue(licenseJSON, "licenseKey3"),
                    JObjects.StringValue(licenseJSON, "licenseKey4"),
                    JObjects.StringValue(licenseJSON, "computerSerial"),
                    JObjects.BoolValue(licenseJSON, "isTrial"),
                    JObjects.LongValue(licenseJSON, "expirationTime"),
                    JObjects.DateValue(licenseJSON, "arq7UpdatesEndDate"),
                    JObjects.StringValue(licenseJSON, "proComputerUUID")
                );
                // Validation runs before `Save`, so an invalid response never overwrites the local
                // license file.
                if (!refreshedArqLicense.IsValid(ref error))
                {
                    return null;
                }
                if (!refreshedArqLicense.Save(ref error))
                {
                    return null;
                }
                // From here on, the refreshed license replaces the one passed in, and it is what
                // gets returned.
                arqLicense = refreshedArqLicense;
                log.Debug("refreshed license; computerSerial=" + arqLicense.ComputerSerial);

                //
                // Notify clients of license change.
                //
                if (!LicenseDidChange(arqLicense, ref error))
                {
                    return null;
                }

                // If a trial was converted, need to re-read our storage location in case the bucket name changed.
                if (!arqLicense.IsTrial)
                {
                    FError storageLocError = null;
                    StorageLocation storageLocation = ArqPremiumStorageLocation(ref storageLocError);
                    // If the name is a trial name, change it non-trial name now, instead of waiting until some other storage location change (like when you add a new plan).
                    if (storageLocation != null && storageLocation.Name != null && storageLocation.Name.EndsWith(" free trial"))
                    {
                        storageLocation.Name = "Arq Cloud Storage";
                        if (SaveStorageLocation(storageLocation, ref storageLocError) == null)
                        {
                            log.Error("error renaming Arq Premium storage location after trial converted to paid: " + storageLocError.Description);
                        }
                    }
                    else if (storageLocation == null && storageLocError.Code != -2)
                    {
                        log.Error("error loading Arq Premium storage location after license refresh: " + storageLocError.Description);
                    }
                }
            }

            return arqLicense;
        }

        /// <summary>
        /// Deactivates this computer's license in order: remove every premium storage location and
        /// its plans; for licenses with a `ProComputerUUID`, deactivate managed plans and
        /// locations; deactivate the code on the server when required; delete the license file;
        /// stop group-managed settings; notify clients with a null license. Any failed step returns
        /// false, and later steps do not run.
        /// </summary>
        public bool DeactivateLicense(ref FError error)
        {
            FError fError = null;
            ArqLicense arqLicense = ArqLicense.NewFromLocalFile(ref fError);
            // An unreadable license is only logged. Premium cleanup still runs, but the
            // managed-item and server-deactivation steps are skipped because they need a license.
            if (arqLicense == null)
            {
                log.Error("error reading license file: " + fError.Description);
            }

            ArqService arqService = new ArqService();
            ArqServiceTokenStore.Shared.ClearAccessToken();

            //
            // Handle Arq Premium backup plans.
            //

            bool didConvertPremium = false;
            // Each pass handles one premium location and deletes it, so the loop repeats until the
            // lookup reports -2. Any other lookup error returns false.
            while (true)
            {
                // Delete Arq Premium storage locations.
                StorageLocation sl = ArqPremiumStorageLocation(ref fError);
                if (sl == null)
                {
                    if (fError.Code == -2) { break; }
                    error = fError;
                    return false;
                }

                // A non-null Username marks a location set up by a premium activation or
                // conversion. That decides below whether a trial license must still be deactivated
                // on the server.
                if (sl.Username != null)
                {
                    // Consider this non-trial if username is non-null.
                    didConvertPremium = true;
                }

                // "Arq Cloud Storage" becomes "Arq Cloud Storage free trial". The check has no
                // leading space, so an existing trial name is not extended twice.
                if (!sl.Name.EndsWith("free trial"))
                {
                    sl.Name = sl.Name + " free trial";
                }
                // The location is saved in this stripped, inactive form before its backup plans
                // and the location itself are deleted.
                sl.Active = false;
                sl.HasPassword = false;
                sl.Username = null;
                sl.PrivateKeyPath = null;
                sl.Hostname = null;
                sl.Port = null;
                sl.RegionName = null;
                sl.Path = null;
                sl = SaveStorageLocation(sl, ref error);
                if (sl == null)
                {
                    return false;
                }
                if (!DeleteBackupPlansForStorageLocationId(sl.DbId.Value, ref error))
                {
                    return false;
                }
                if (!DeleteStorageLocation(sl.DbId.Value, ref error))
                {
                    return false;
                }
            }

            //
            // Deactivate the license *before* removing local license files
            // so that if the user doesn't have an internet connection, the license stays activated on this computer.
            //

            //
            // Delete all managed (team) plans and storage locations first.
            //
            if (arqLicense != null && arqLicense.ProComputerUUID != null)
            {
                // Only computers with a `ProComputerUUID` have managed items. These are marked
                // inactive and saved rather than deleted here.
                List<BackupPlan> plans = ActiveBackupPlans(ref error);
                if (plans == null)
                {
                    return false;
                }
                foreach (BackupPlan plan in plans)
                {
                    if (plan.Managed)
                    {
                        log.Debug("deleting managed backup plan " + plan.PlanUUID);
                        plan.Active = false;
                        if (SaveBackupPlan(plan, false, ref error) == null)
                        {
                            return false;
                        }
                    }
                }

                List<StorageLocation> storageLocations = ActiveStorageLocations(ref error);
                if (storageLocations == null)
                {
                    return false;
                }
                foreach (StorageLocation sl in storageLocations)
                {
                    if (sl.Managed)
                    {
                        log.Debug("deleting managed storage location " + sl.UUID);
                        sl.Active = false;
                        if (SaveStorageLocation(sl, false, ref error) == null)
                        {
                            return false;
                        }
                    }
                }
            }

            // The server call is made when there is a license code and the license is either paid
            // or had a converted premium location. For example, a plain trial whose premium
            // locations all had a null Username skips the call.
            if (arqLicense != null && arqLicense.LicenseCode != null && (!arqLicense.IsTrial || didConvertPremium))
            {
                // Deactivate the license code.
                if (!arqService.DeactivateLicenseCode(arqLicense.LicenseCode, arqLicense.ComputerSerial, ref error))
                {
                    return false;
                }
            }

            // Remove the license key file.
            if (!ArqLicense.DeleteLocalFile(ref error))
            {
                return false;
            }

            // Stop managing settings.
            if (!SetSettingsManagedByGroup(false, ref error))
            {
                return false;
            }

            // Notify clients of license change.
            if (!LicenseDidChange(null, ref error))
            {
                return false;
            }

            // Done.
            return true;
        }

        public void BackupRecordWasDeleted(long theStorageLocationDbId, String thePlanUUID, String theBackupFolderUUID, DateTime theCreationDateUtc)
        {
            // Forwards the deletion to the delegate, and does nothing when no delegate is set.
            if (Delegate != null)
            {
                Delegate.ArqServerBackupRecordWasDeleted(theStorageLocationDbId, thePlanUUID, theBackupFolderUUID, theCreationDateUtc);
            }
        }

        public void BackupFolderWasDeleted(long theStorageLocationDbId, String thePlanUUID, String theBackupFolderUUID)
        {
            // Same forwarding pattern as `BackupRecordWasDeleted`.
            if (Delegate != null)
            {
                Delegate.ArqServerBackupFolderWasDeleted(theStorageLocationDbId, thePlanUUID, theBackupFolderUUID);
            }
        }

        public void BackupRecordWasCreated(long theStorageLocationDbId, System.Collections.Generic.Dictionary<String, Object> theJSON)
        {
            // The JSON dictionary is passed to the delegate as is.
            if (Delegate != null)
            {
                Delegate.ArqServerBackupRecordWasCreated(theStorageLocationDbId, theJSON);
            }
        }

        //
        // Time
        //

        public DateTime? ResumeDateUtc()
        {
            // Delegates directly to the agent and returns its value unchanged.
            return _agent.ResumeDateUtc();
        }

        //
        // Licensing
        //

        public ArqLicense StartArq7Trial(String theEmaiLAddress, ref FError error)
        {
            // Starts an Arq 7 trial for an email address. It saves, reloads and announces the
            // trial license, then reactivates every inactive premium storage location and reports
            // each one to the delegate. Any exception inside the try block becomes error -1
            // carrying the exception's message.
            ArqService arqService = new ArqService();
            JToken licenseLoginJSON = arqService.ActivateArq7Trial(theEmaiLAddress, ref error);
            if (licenseLoginJSON == null)
            {
                return null;
            }
            try
            {
                // Check for "trialExpired"
                String responseCode = licenseLoginJSON["responseCode"].Value<String>();
                // A "trialExpired" response code becomes error -44 before any license data is
                // read.
                if (responseCode.Equals("trialExpired"))
                {
                    error = new FError(GetErrorDomain(), -44, "Trial expired for " + theEmaiLAddress);
                    return null;
                }

                // Save the license data file.
                JObject licenseJSON = licenseLoginJSON["license"] as JObject;
                ArqLicense arq7LicenseKeyData = new ArqLicense(
                    JObjects.IntValue(licenseJSON,  "dataVersion"),
                    JObjects.StringValue(licenseJSON,  "emailAddress"),
                    JObjects.StringValue(licenseJSON,  "licenseType"),
                    JObjects.StringValue(licenseJSON,  "productCode"),
                    JObjects.StringValue(licenseJSON,  "licenseCode"),
                    JObjects.DateValue(licenseJSON,  "createdDate"),
                    JObjects.StringValue(licenseJSON,  "licenseKey"),
                    JObjects.StringValue(licenseJSON,  "licenseKey3"),
                    JObjects.StringValue(licenseJSON,  "licenseKey4"),
                    JObjects.StringValue(licenseJSON,  "computerSerial"),
                    JObjects.BoolValue(licenseJSON,  "isTrial"),
                    JObjects.LongValue(licenseJSON,  "expirationTime"),
                    JObjects.DateValue(licenseJSON,  "arq7UpdatesEndDate"),
                    JObjects.StringValue(licenseJSON,  "proComputerUUID")
                );

                // The trial license is saved before the storage locations are touched. A later
                // failure leaves the license file in place.
                if (!arq7LicenseKeyData.Save(ref error))
                {
                    return null;
                }

                //
                // Confirm that the new license got created.
                //
                arq7LicenseKeyData = ArqLicense.NewFromLocalFile(ref error);
                if (arq7LicenseKeyData == null)
                {
                    return null;
                }

                //
                // Notify clients of license change.
                //
                if (!LicenseDidChange(arq7LicenseKeyData, ref error))
                {
                    return null;
                }

                // Re-activate Arq Premium storage locations.
                List<StorageLocation> restorableStorageLocations = AllStorageLocations(ref error);
                if (restorableStorageLocations == null)
                {
                    return null;
                }
                foreach (StorageLocation storageLocation in restorableStorageLocations)
                {
                    if (storageLocation.ProviderType.Equals(ProviderType.ARQ_PREMIUM) && !storageLocation.Active)
                    {
                        storageLocation.Active = true;
                        // Each location is saved and reported one at a time. A save failure
                        // returns null and leaves the earlier ones already reactivated.
                        StorageLocation saved = SaveStorageLocation(storageLocation, ref error);
                        if (saved == null)
                        {
                            return null;
                        }
                        Delegate.ArqServerStorageLocationWasModified(saved);
                    }
                }

                // Done.
                return arq7LicenseKeyData;
            }
            catch (Exception e)
            {
                log.Debug(e);
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Converts the current account to a premium trial. It requires both arguments and uses the
        /// email address from the local license. It saves, reloads and announces the returned
        /// license, then configures the existing premium storage location with the returned
        /// credentials. Unlike premium activation, a missing premium location is an error here; no
        /// new one is created.
        /// </summary>
        public bool ConvertToArqPremiumTrial(String theArqPremiumAccountPassword, String theStorageRegionName, ref FError error)
        {
            if (theArqPremiumAccountPassword == null)
            {
                error = new FError(GetErrorDomain(), -1, "password not supplied");
                return false;
            }
            if (theStorageRegionName == null)
            {
                error = new FError(GetErrorDomain(), -1, "region name not supplied");
                return false;
            }

            ArqLicense license = ArqLicense.NewFromLocalFile(ref error);
            if (license == null)
            {
                return false;
            }

            ArqService arqService = new ArqService();
            JToken licenseLoginJSON = arqService.ConvertToArqPremiumTrial(license.EmailAddress, theArqPremiumAccountPassword, theStorageRegionName, ref error);
            if (licenseLoginJSON == null)
            {
                return false;
            }

            // The response code is null-checked here before comparing, so a response without one
            // goes on to read the license.
            String responseCode = licenseLoginJSON["responseCode"].Value<String>();
            if (responseCode != null && responseCode.Equals("trialExpired"))
            {
                error = new FError(GetErrorDomain(), -44, "Trial expired for " + license.EmailAddress);
                return false;
            }
            JObject licenseJSON = licenseLoginJSON["license"] as JObject;
            license = new ArqLicense(
                JObjects.IntValue(licenseJSON, "dataVersion"),
                JObjects.StringValue(licenseJSON, "emailAddress"),
                JObjects.StringValue(licenseJSON, "licenseType"),
                JObjects.StringValue(licenseJSON, "productCode"),
                JObjects.StringValue(licenseJSON, "licenseCode"),
                JObjects.DateValue(licenseJSON, "createdDate"),
                JObjects.StringValue(licenseJSON, "licenseKey"),
                JObjects.StringValue(licenseJSON, "licenseKey3"),
                JObjects.StringValue(licenseJSON, "licenseKey4"),
                JObjects.StringValue(licenseJSON, "computerSerial"),
                JObjects.BoolValue(licenseJSON, "isTrial"),
                JObjects.LongValue(licenseJSON, "expirationTime"),
                JObjects.DateValue(licenseJSON, "arq7UpdatesEndDate"),
                JObjects.StringValue(licenseJSON, "proComputerUUID")
            );
            if (!license.Save(ref error))
            {
                return false;
            }

            //
            // Confirm that the new license got created.
            //
            license = ArqLicense.NewFromLocalFile(ref error);
            if (license == null)
            {
                return false;
            }

            // The credentials come from the service response, not from the saved license file.
            JToken arqPremiumCredsJSON = licenseLoginJSON["arqPremiumCredentials"];

            //
            // Notify clients of license change.
            //
            if (!LicenseDidChange(license, ref error))
            {
                return false;
            }

            //
            // Activate the Arq Premium storage location.
            //
            StorageLocation storageLocation = ArqPremiumStorageLocation(ref error);
            // Any error, including not-found (-2), returns false at this point, after the new
            // license has already been saved and announced.
            if (storageLocation == null)
            {
                return false;
            }

            storageLocation.Active = true;
            storageLocation.HasPassword = true;
            // A trial license gives "Arq Cloud Storage free trial", which matches the suffix
            // `RefreshLicenseWithProSyncStopped` looks for to rename the location once the account
            // is paid.
            storageLocation.Name = license.IsTrial ? "Arq Cloud Storage free trial" : "Arq Cloud Storage";
            storageLocation.PlanType = "backup";
            storageLocation.ProviderType = ProviderType.ARQ_PREMIUM;
            storageLocation.Username = Computer.Shared.Name;
            storageLocation.RegionName = arqPremiumCredsJSON["storageRegionName"].Value<String>();
            storageLocation.Path = "/" + arqPremiumCredsJSON["bucketName"].Value<String>() + "/plans";
            // Save the storage location to the DB.
            storageLocation = SaveStorageLocation(storageLocation, ref error);
            if (storageLocation == null)
            {
                return false;
            }
            // The secret is keyed by the database id returned from the save, so it must be stored
            // after the save.
            if (!Secret.NewPasswordForStorageLocationId(arqPremiumCredsJSON["creds"].Value<String>(), storageLocation.DbId.Value).Save(ref error))
            {
                return false;
            }
            // Notify listeners of StorageLocation changes.
            Delegate.ArqServerStorageLocationWasModified(storageLocation);

            // Done.
            return true;
        }

        //
        // Login
        //

        public bool SetAccountPassword(String theEmailAddress, String thePassword, String theVerificationCode, ref FError error)
        {
            // Pass-through to a new `ArqService`. Nothing is stored locally.
            ArqService arqService = new ArqService();
            return arqService.SetAccountPassword(theEmailAddress, thePassword, theVerificationCode, ref error);
        }

        /// <summary>
        /// Pass-through that only checks credentials with the service. No local state changes.
        /// </summary>
        public bool VerifyAccountPassword(string theEmailAddress, string thePassword, string theTwoFactorAuthenticationCode, ref FError error)
        {
            ArqService arqService = new ArqService();
            return arqService.VerifyAccountPassword(theEmailAddress, thePassword, theTwoFactorAuthenticationCode, ref error);
        }

        /// <summary>
        /// Pass-through to the service. The result and any error are returned unchanged.
        /// </summary>
        public bool ResetAccountPassword(String theEmailAddress, ref FError error)
        {
            ArqService arqService = new ArqService();
            return arqService.ResetAccountPassword(theEmailAddress, ref error);
        }

        /// <summary>
        /// Pass-through returning the service's JSON as is.
        /// </summary>
        public JObject EmailVerificationRequired(string theEmailAddress, ref FError error)
        {
            ArqService arqService = new ArqService();
            return arqService.EmailVerificationRequired(theEmailAddress, ref error);
        }

        /// <summary>
        /// Turns per-plan store errors into a complete failure. If any plan reported an error, the
        /// first one becomes `error` and the whole list is discarded; for example, five plans with
        /// one error give null.
        /// </summary>
        public List<BackupPlan> ActiveBackupPlans(ref FError error)
        {
            List<FError> storeErrors;
            List<BackupPlan> ret = ActiveBackupPlans(out storeErrors, ref error);
            if (ret == null)
            {
                return null;
            }
            if (storeErrors.Count > 0)
            {
                error = storeErrors[0];
                return null;
            }
            return ret;
        }
        public List<BackupPlan> ActiveBackupPlans(out List<FError> errors, ref FError error)
        {
            // Active plans only, oldest first by creation time. Per-plan problems are returned
            // separately through `errors`.
            return BackupPlansForStatement("SELECT * FROM backup_plans WHERE active = 1 ORDER BY created_time", out errors, ref error);
        }

        /*
         * Returns both active and restorable backup plans.
         */
        public List<BackupPlan> AllBackupPlans(ref FError error)
        {
            // Same collapse as the `ActiveBackupPlans` wrapper: any store error turns the whole
            // result into null.
            List<FError> storeErrors;
            List<BackupPlan> ret = AllBackupPlans(out storeErrors, ref error);
            if (ret == null)
            {
                return null;
            }
            if (storeErrors.Count > 0)
            {
                error = storeErrors[0];
                return null;
            }
            return ret;
        }
        public List<BackupPlan> AllBackupPlans(out List<FError> errors, ref FError error)
        {
            // Ordering by active first and then by most recent update decides which copy survives
            // the duplicate removal below: an active copy wins, and among equals the most recently
            // updated wins.
            List<BackupPlan> plans = BackupPlansForStatement("SELECT * FROM backup_plans ORDER BY active DESC, updated_time DESC", out errors, ref error);
            if (plans == null)
            {
                return null;
            }

            // If user attempts to restore from Arq Premium, then there are duplicates, so remove them (take first found).
            HashSet<String> seenPlanUUIDsWithLocDbIds = new HashSet<String>();
            List<BackupPlan> ret = new List<BackupPlan>();
            foreach (BackupPlan plan in plans)
            {
                // The key combines the storage location id and the plan UUID, for example "7/P"
                // for location 7 and plan P, or "/P" when the plan has no location. `HashSet.Add`
                // returns false for a key already seen, so later copies are dropped.
                string uuidAndLocDbId = (plan.StorageLocationDbId.HasValue ? plan.StorageLocationDbId.Value.ToString() : "") + "/" + plan.PlanUUID;
                if (seenPlanUUIDsWithLocDbIds.Add(uuidAndLocDbId))
                {
                    ret.Add(plan);
                }
            }
            // The survivors are then re-sorted by creation date. `List.Sort` is not stable, so
            // plans with equal creation dates can come out in any order.
            ret.Sort(delegate (BackupPlan a, BackupPlan b)
            {
                return a.CreationDateUtc.CompareTo(b.CreationDateUtc);
            });

            return ret;
        }

        /// <summary>
        /// Adds stored-size details to a plan's JSON, but only for an active plan with a storage
        /// location whose local backup-set database exists and is initialized. "hasBeenRun" is set
        /// first, then "totalStoredBytes" and its timestamp when a total is available. For example,
        /// an initialized database with no total yields only "hasBeenRun". All failures leave the
        /// dictionary with whatever keys were already set.
        /// </summary>
        public void EnrichPlanJSONWithStoredSize(BackupPlan plan, Dictionary<String, Object> planJSON)
        {
            if (!plan.Active || !plan.StorageLocationDbId.HasValue) { return; }
            // Open the local SQLite DB for this plan; skip if it does not exist yet.
            try
            {
                FError fError = null;
                StorageLocation loc = StorageLocationWithDbId(plan.StorageLocationDbId.Value, ref fError);
                if (loc == null) { return; }

                using (BackupSetDB db = BackupSetDB.New(loc.DbId.Value, plan.PlanUUID, loc.ProviderType, ref fError))
                {
                    // A null database, like an uninitialized one below, ends the method without
                    // adding any keys.
                    if (db == null) { return; } // DB does not exist yet; skip without error

                    bool? exists = db.IsInitialized(ref fError);
                    if (!exists.HasValue || !exists.Value) { return; }

                    // Mark that the plan has been run at least once.
                    planJSON["hasBeenRun"] = true;

                    long? total = db.TotalStoredBytes(ref fError);
                    // The timestamp is the current UTC time in the round-trip ("o") ISO 8601
                    // format.
                    if (total.HasValue) { planJSON["totalStoredBytes"] = total.Value; planJSON["totalStoredBytesDate"] = DateTime.UtcNow.ToString("o"); }
                }
            }
            catch (Exception)
            {
                // Best-effort enrichment; never fail because of it.
            }
        }
    }
}
