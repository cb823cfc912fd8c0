using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Selrinor
{
	public class BackupRecordThinnerInitializer
	{
		/// <summary>
		/// Returns null on any failure, with error set where the failing call supplied one.
		/// </summary>
		public BackupRecordThinner CreateBackupRecordThinner( BackupPlan theBackupPlan, ArqServer theArqServer, Activity theActivity, ActivityLogger theActivityLogger, ref FError error )
		{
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
			
			foreach ( String fileName in itemsByName.Keys ) {
				// These names are metadata entries, not backup folder UUIDs.
				if ( fileName.Equals( ".DS_Store" ) || fileName.Equals( "eaDir" ) ) {
					continue;
				}
				storedBackupFolderUUIDs.Add( fileName );
			}
			
			KeySet keyset = null;
			Decryptor decryptor = null;
			if ( theBackupPlan.IsEncrypted ) {
				String encryptedKeySetPath = "/" + theBackupPlan.PlanUUID + "/encryptedkeyset.dat";
				FError internalError = null;
				byte[] encryptedKeySetData = slFS.ContentsOfFileAtRelativePath( encryptedKeySetPath, (DataTransferDelegate)null, (OpDelegate)null, ref internalError );
				if ( encryptedKeySetData == null ) {
					return null;
				}
				
				byte[] derivedEncryptionKeyData = Secret.DerivedEncryptionKeyForBackupPlanDbId( theBackupPlan.PlanDbId.Value, ref internalError );
				if ( derivedEncryptionKeyData == null ) {
					// A code of -2 from the derived-key lookup leads to the deprecated password
					// path; any other failure is passed back to the caller.
					if ( internalError.Code != -2 ) {
						error = internalError;
						return null;
					}
					
					/* fallback to existing deprecated encryption password */

					Secret encryptionPasswordSecret = Secret.ExistingDeprecatedEncryptionPasswordForBackupPlanDbId( theBackupPlan.PlanDbId.Value, ref error );
					if ( encryptionPasswordSecret == null ) {
						return null;
					}
					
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
				
				// Building the encryptor checks that the keyset is usable; the encryptor itself is
				// not kept.
				if ( Encryptor.New( keyset, ref error ) == null ) {
					return null;
				}
				decryptor = Decryptor.NewWithKeySet( keyset, ref error );
				if ( decryptor == null ) {
					return null;
				}
			}
			
			BackupRecordReader backupRecordReader = new BackupRecordReader( slFS, theBackupPlan.PlanUUID, decryptor );
			BlobReader blobReader = new BlobReader( decryptor );
			BlobLocReader blobLocReader = new BlobLocReader( slFS, theBackupPlan.PlanUUID, decryptor );
			
			return null;
		}
	}
}
