/*
 * Builds a ready BackupRecordThinner for one backup plan. It opens the plan's storage location,
 * lists the backup folder names stored under the plan and loads the plan's key set when it is
 * encrypted. It then reads the backup config and creates the backup set database and writer the
 * thinner needs. Each step uses results of the ones before it, and the first that fails ends
 * creation.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Selrinor
{
	public class BackupRecordThinnerInitializer
	{
		/// <summary>
		/// Returns null on any failure, with error set.
		/// </summary>
		public BackupRecordThinner CreateBackupRecordThinner( BackupPlan theBackupPlan, ArqServer theArqServer, Activity theActivity, ActivityLogger theActivityLogger, ref FError error )
		{
			// StorageLocationDbId is read with .Value, so the plan must have a storage location
			// id; an encrypted plan must also have a PlanDbId.
			StorageLocation sl = theArqServer.StorageLocationWithDbId( theBackupPlan.StorageLocationDbId.Value, ref error );
			if ( sl == null ) {
				return null;
			}
			StorageLocationFS slFS = StorageLocationFS.New( sl, (OpDelegate)null, ref error );
			if ( slFS == null ) {
				return null;
			}
			
			List<String> storedBackupFolderUUIDs = new List<String>();
			Dictionary<string,Item> itemsByName = slFS.ItemsByName( "/" + theBackupPlan.PlanUUID + "/backupfolders", null, ref error );
			if ( itemsByName == null ) {
				return null;
			}
			
			// Entries named .DS_Store or eaDir are skipped; every other name is taken as a backup
			// folder UUID.
			foreach ( String fileName in itemsByName.Keys ) {
				if ( fileName.Equals( ".DS_Store" ) || fileName.Equals( "eaDir" ) ) {
					continue;
				}
				storedBackupFolderUUIDs.Add( fileName );
			}
			
			KeySet keyset = null;
			Encryptor encryptor = null;
			Decryptor decryptor = null;
			if ( theBackupPlan.IsEncrypted ) {
				String encryptedKeySetPath = "/" + theBackupPlan.PlanUUID + "/encryptedkeyset.dat";
				// A separate error variable lets a key derivation failure with code -2 fall
				// through to the password path without leaving error set; any other failure is
				// copied into error.
				FError internalError = null;
				byte[] encryptedKeySetData = slFS.ContentsOfFileAtRelativePath( encryptedKeySetPath, (DataTransferDelegate)null, (OpDelegate)null, ref internalError );
				if ( encryptedKeySetData == null ) {
					error = internalError;
					return null;
				}
				
				byte[] derivedEncryptionKeyData = Secret.DerivedEncryptionKeyForBackupPlanDbId( theBackupPlan.PlanDbId.Value, ref internalError );
				if ( derivedEncryptionKeyData == null ) {
					if ( internalError.Code != -2 ) {
						error = internalError;
						return null;
					}
					
					/* fallback to existing deprecated encryption password */

					Secret encryptionPasswordSecret = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId( theBackupPlan.PlanDbId.Value, ref error );
					if ( encryptionPasswordSecret == null ) {
						return null;
					}
					
					// This path opens the key set with the stored password string instead of the
					// derived key.
					keyset = KeySet.NewWithEncryptedRepresentationAndPassword( encryptedKeySetData, encryptionPasswordSecret.StringValue, ref error );
					if ( keyset == null ) {
						return null;
					}
				}
				else {
					keyset = KeySet.NewWithEncryptedRepresentationAndDerivedEncryptionKey( encryptedKeySetData, derivedEncryptionKeyData, ref error );
					if ( keyset == null ) {
						return null;
					}
				}
				
				encryptor = Encryptor.New( keyset, ref error );
				if ( encryptor == null ) {
					return null;
				}
				decryptor = Decryptor.NewWithKeySet( keyset, ref error );
				if ( decryptor == null ) {
					return null;
				}
			}
			
			// For an unencrypted plan the key set, encryptor and decryptor stay null and are
			// passed on as null.
			BackupRecordReader backupRecordReader = new BackupRecordReader( slFS, theBackupPlan.PlanUUID, decryptor );
			BlobReader blobReader = new BlobReader( decryptor );
			BlobLocReader blobLocReader = new BlobLocReader( slFS, theBackupPlan.PlanUUID, decryptor );
			
			byte[] backupConfigData = CachedFile.ContentsOfFileAtRelativePath( "/" + theBackupPlan.PlanUUID + "/backupconfig.json", slFS, theBackupPlan.PlanUUID, true, null, ref error );
			if ( backupConfigData == null ) {
				return null;
			}
			BackupConfig backupConfig = BackupConfig.New( backupConfigData, ref error );
			if ( backupConfig == null ) {
				return null;
			}
			BackupSetDB backupSetDB = BackupSetDB.New( sl.DbId.Value, theBackupPlan.PlanUUID, sl.ProviderType, ref error );
			if ( backupSetDB == null ) {
				return null;
			}
			// The writer takes the blob identifier type and maximum packed item length from the
			// stored backup config, so the config must be read first.
			BackupSetWriter backupSetWriter = BackupSetWriter.New( slFS, theBackupPlan, keyset, encryptor, decryptor, blobReader, blobLocReader, backupConfig.BlobIdentifierType, backupConfig.MaxPackedItemLength, backupSetDB, false, ref error );
			if ( backupSetWriter == null ) {
				return null;
			}
			return new BackupRecordThinner( theBackupPlan, storedBackupFolderUUIDs, sl.DbId.Value, backupRecordReader, backupSetWriter, backupSetDB, theActivityLogger, theArqServer );
		}
	}
}
