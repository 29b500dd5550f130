/*
 * Wraps one uploaded file, identified by its Guid, for event handlers. Every property and action
 * forwards to the provider returned by the owning uploader's GetUploaderProvider, so the file's
 * storage stays with the provider. Name and size come either from the constructor or from the
 * provider. An unknown size (-1) is fetched on first read and then cached.
 */
using System;
using System.Collections.Generic;

namespace GartaTra
{
	using System.IO;

	public class UploaderEventArgs
	{
		private UploaderBase _uploader;
		private string _filename = null;
		private Guid _fileguid;
		private int _filesize = -1;
		private string _clientdata = null;

		/// <summary>
		/// Fills name and size from the provider's GetInfo; the persisted flag it returns is
		/// dropped here.
		/// </summary>
		public UploaderEventArgs(UploaderBase uploader, Guid guid)
		{
			if (uploader == null) throw new ArgumentNullException("uploader");
			_uploader = uploader;
			_fileguid = guid;
			bool persisted;
			uploader.GetUploaderProvider().GetInfo(
				guid,
				out _filename,
				out _filesize,
				out persisted);
		}
		public UploaderEventArgs(UploaderBase uploader, Guid guid, string filename)
		{
			if (uploader == null) throw new ArgumentNullException("uploader");
			if (filename == null) throw new ArgumentNullException("filename");
			_uploader = uploader;
			_filename = filename;
			_fileguid = guid;
		}
		public UploaderEventArgs(UploaderBase uploader, Guid guid, string filename, int filesize)
		{
			if (uploader == null) throw new ArgumentNullException("uploader");
			if (filename == null) throw new ArgumentNullException("filename");
			_uploader = uploader;
			_filename = filename;
			_filesize = filesize;
			_fileguid = guid;
		}
		public string ClientData 
		{
			get
			{
				if (_clientdata != null) return _clientdata;
				return string.Empty;
			}
			set
			{
				_clientdata = value;
			}
		}
		public string FileName 
		{
			get {return _filename;}
		}
		public Guid FileGuid
		{
			get {return _fileguid;}
		}
		public int FileSize 
		{
			get
			{
				// -1 means not known yet: the first read asks the provider and stores the answer,
				// so later reads skip the call.
				if (_filesize == -1) _filesize = _uploader.GetUploaderProvider().GetSize(FileGuid);
				return _filesize;
			}
		}
		#region Persisting
		[Obsolete("This property is not used any more. A file should be marked as persisted after validation.")]
		public void Persist()
		{
		}
		internal void MarkAsPersisted()
		{
			_uploader.GetUploaderProvider().Persist(FileGuid);
		}
		/// <summary>
		/// Throws unless the provider still knows the file and reports it as persisted, which is
		/// the state MarkAsPersisted asks the provider to record.
		/// </summary>
		internal void EnsurePersisted()
		{
			string filename;
			int filesize;
			bool persisted;
			if (!_uploader.GetUploaderProvider().GetInfo(
				FileGuid,
				out filename,
				out filesize,
				out persisted))
			{
				throw new Exception("File not exists");
			}
			if (!persisted)
			{
				throw new Exception("Invalid persist status!");
			}
		}
		#endregion

		public bool ProviderSupportFS
		{
			get {return _uploader.GetUploaderProvider().SupportFS;}
		}
		public string GetTempFilePath()
		{
			UploaderProvider p = _uploader.GetUploaderProvider();
			// Only a provider reporting SupportFS has a disk path; with any other provider this
			// throws.
			if (! p.SupportFS) throw new Exception("UploaderProvider does not support file system.");
			return p.GetFSPath(FileGuid);
		}
		#region Finalize 
		public void Delete()
		{
			_uploader.GetUploaderProvider().Delete(FileGuid);
		}
		public void MoveTo(string newpath)
		{
			if (newpath == null) throw new ArgumentNullException("newpath");
			// Relative targets are resolved by UploadHelper.GetFullPath before the provider sees
			// them; CopyTo does the same.
			newpath = UploadHelper.GetFullPath(newpath);
			_uploader.GetUploaderProvider().MoveTo(FileGuid,newpath);
		}
		public void CopyTo(string newpath)
		{
			if (newpath == null) throw new ArgumentNullException("newpath");
			newpath = UploadHelper.GetFullPath(newpath);
			_uploader.GetUploaderProvider().CopyTo(FileGuid,newpath);
		}
		#endregion
		public Stream OpenStream()
		{
			return _uploader.GetUploaderProvider().OpenStream(FileGuid);
		}
	}
}
