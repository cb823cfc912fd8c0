/*
 * Creates a Volume Shadow Copy snapshot of one volume through AlphaVSS and exposes the snapshot's
 * device path, so callers can read a frozen copy of the volume. New builds the object and runs
 * Init, which returns either the ready instance or null with the FError filled in, after releasing
 * anything it already acquired. Dispose deletes the snapshot set and releases the backup
 * components, so the snapshot lasts until the caller disposes it or the finalizer runs.
 */
using System;

using Alphaleonis.Win32.Vss;

namespace Selrinor
{
	public class VSSVolume: IDisposable
	{
		/// <summary>
		/// Returns null on failure, so callers must check the result before reading the mount point
		/// properties.
		/// </summary>
		public static VSSVolume New( string theVolumeMountPoint, ref FError error ) {
			return new VSSVolume().Init( theVolumeMountPoint, ref error );
		}

		public string UnderlyingMountPoint {
			get {
				return _volumeMountPoint;
			}
		}

		public string MountPoint {
			get {
				return _snapshotMountPoint;
			}
		}

		public string WindowsUnderlyingVolumeMountPoint {
			get {
				return _windowsVolumeMountPoint;
			}
		}

		public void Dispose() {
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		~VSSVolume() {
			Dispose( false );
		}

		/// <summary>
		/// After the first call, _backupComponents is null, so later calls do nothing. Delete
		/// failures are only logged, so the components are still disposed, and the outer catch
		/// keeps exceptions out of the finalizer.
		/// </summary>
		protected virtual void Dispose( bool disposing ) {
			try {
				if ( _backupComponents != null ) {
					// An empty guid means StartSnapshotSet never returned, so no set exists to
					// delete.
					if ( _snapshotSetGuid != Guid.Empty ) {
						try {
							log.Info( "deleting VSS snapshot for " + _windowsVolumeMountPoint + " (" + _snapshotMountPoint + ")" );
							_backupComponents.DeleteSnapshotSet( _snapshotSetGuid, true );
						}
						catch ( Exception e ) {
							log.Debug( "DeleteSnapshotSet exception: " + e.ToString() );
							log.Debug( "failed to delete VSS snapshot set: " + e.ToString() );
							log.Error( "failed to delete VSS snapshot set: " + e.Message );
						}
					}
					else {
						log.Debug( "no VSS snapshot set to delete" );
					}
					_backupComponents.Dispose();
					_backupComponents = null;
					_snapshotSetGuid = Guid.Empty;
					_snapshotVolumeGuid = Guid.Empty;
				}
			}
			catch ( Exception e ) {
				log.Debug( e );
				log.Error( "exception disposing of VSS volume: " + e.Message );
			}
		}

		private string _volumeMountPoint;
		private string _windowsVolumeMountPoint;
		private IVssBackupComponents _backupComponents;
		private Guid _snapshotSetGuid = Guid.Empty;
		private Guid _snapshotVolumeGuid = Guid.Empty;
		private string _windowsSnapshotMountPoint;
		private string _snapshotMountPoint;

		private VSSVolume() {
		}

		private string GetErrorDomain() {
			return "VSSVolumeErrorDomain";
		}

		private VSSVolume Init( string theVolumeMountPoint, ref FError error ) {
			// IntPtr.Size is 8 only in a 64-bit process, so any other process fails here with code
			// -1.
			if ( IntPtr.Size != 8 ) {
				error = new FError( GetErrorDomain(), -1, "VSS snapshots not available on 32-bit systems" );
				return null;
			}

			_volumeMountPoint = theVolumeMountPoint;
			_windowsVolumeMountPoint = Strings.GetWindowsPath( theVolumeMountPoint, ref error );
			// Stopping here happens before any VSS object exists, so there is nothing to dispose.
			if ( _windowsVolumeMountPoint == null ) {
				return null;
			}

			log.Info( "creating VSS snapshot for " + _windowsVolumeMountPoint );

			try {
				IVssFactory vssFactory = VssFactoryProvider.Default.GetVssFactory();
				_backupComponents = vssFactory.CreateVssBackupComponents();
				// The VSS calls must run in this order: initialize, set context and backup state,
				// start the set, add the volume, prepare, and only then DoSnapshotSet creates the
				// snapshot.
				_backupComponents.InitializeForBackup( null );
				_backupComponents.SetContext( VssSnapshotContext.Backup );
				_backupComponents.SetBackupState( false, true, VssBackupType.Full, false );
				_snapshotSetGuid = _backupComponents.StartSnapshotSet();
				_snapshotVolumeGuid = _backupComponents.AddToSnapshotSet( _windowsVolumeMountPoint, Guid.Empty );
				_backupComponents.PrepareForBackup();
				_backupComponents.DoSnapshotSet();
				VssSnapshotProperties snapshotProps = _backupComponents.GetSnapshotProperties( _snapshotVolumeGuid );
				_windowsSnapshotMountPoint = snapshotProps.SnapshotDeviceObject;
				log.Debug( "snapshot mount point = " + _windowsSnapshotMountPoint );
				// Swaps backslashes for forward slashes, for example
				// \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1 becomes
				// //?/GLOBALROOT/Device/HarddiskVolumeShadowCopy1.
				_snapshotMountPoint = _windowsSnapshotMountPoint.Replace( '\\', '/' );
			}
			catch ( UnauthorizedAccessException e ) {
				log.Debug( e.ToString() );
				error = new FError( GetErrorDomain(), -12, e.Message );
				// Each failure branch disposes, which deletes a snapshot set already started.
				// Codes: -12 access denied, -48 volume unsupported, -49 another set in progress,
				// -1 anything else.
				Dispose();
				return null;
			}
			catch ( VssVolumeNotSupportedException e ) {
				log.Debug( e.ToString() );
				error = new FError( GetErrorDomain(), -48, e.Message );
				Dispose();
				return null;
			}
			catch ( VssVolumeNotSupportedByProviderException e ) {
				log.Debug( e.ToString() );
				error = new FError( GetErrorDomain(), -48, e.Message );
				Dispose();
				return null;
			}
			catch ( VssSnapshotSetInProgressException e ) {
				log.Debug( e.ToString() );
				error = new FError( GetErrorDomain(), -49, e.Message );
				Dispose();
				return null;
			}
			catch ( Exception e ) {
				log.Debug( e.ToString() );
				error = new FError( GetErrorDomain(), -1, e.Message );
				Dispose();
				return null;
			}

			return this;
		}

		/// <summary>
		/// The logger is named after the declaring type.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );
	}
}
