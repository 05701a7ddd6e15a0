/*
 * Wraps a stream so that every read, write, seek, flush and length or position access runs under a
 * lock on the wrapped stream object. Because the lock object is the inner stream itself, several
 * SyncStream instances over the same stream still exclude each other. DataPipe.GetStream returns
 * such instances, a new one on each call. Close and Dispose do nothing, so the wrapper can be
 * disposed freely while the inner stream's owner closes it.
 */
using System;
using System.IO;

namespace IxroRa.Qvx.QvxLibrary
{
	class SyncStream : Stream
	{
		private Stream baseStream;

		internal SyncStream(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			baseStream = stream;
		}

		#region Synchronized Methods
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			// For Begin and End calls only the start and the finish are locked; the asynchronous
			// transfer itself runs outside the lock.
			lock (baseStream)
			{
				return baseStream.BeginRead(buffer, offset, count, callback, state);
			}
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			lock (baseStream)
			{
				return baseStream.BeginWrite(buffer, offset, count, callback, state);
			}
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			lock (baseStream)
			{
				return baseStream.EndRead(asyncResult);
			}
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			lock (baseStream)
			{
				baseStream.EndWrite(asyncResult);
			}
		}

		public override void Flush()
		{
			lock (baseStream)
			{
				baseStream.Flush();
			}
		}

		public override int Read(byte[] bytes, int offset, int count)
		{
			lock (baseStream)
			{
				return baseStream.Read(bytes, offset, count);
			}
		}

		public override int ReadByte()
		{
			lock (baseStream)
			{
				return baseStream.ReadByte();
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			lock (baseStream)
			{
				return baseStream.Seek(offset, origin);
			}
		}

		public override void SetLength(long length)
		{
			lock (baseStream)
			{
				baseStream.SetLength(length);
			}
		}

		public override void Write(byte[] bytes, int offset, int count)
		{
			lock (baseStream)
			{
				baseStream.Write(bytes, offset, count);
			}
		}

		public override void WriteByte(byte b)
		{
			lock (baseStream)
			{
                baseStream.WriteByte(b);
            }
        }

        #endregion

        #region Pass-Through Methods

        public override bool CanRead
        {
            // Capability and timeout members read or set the inner stream without locking.
            get { return baseStream.CanRead; }
        }

		public override bool CanSeek
		{
			get { return baseStream.CanSeek; }
		}

        public override bool CanTimeout
        {
            get { return baseStream.CanTimeout; }
        }

		public override bool CanWrite
		{
			get { return baseStream.CanWrite; }
		}

        /// <summary>
        /// Because this does nothing, a using block or Close on the wrapper leaves the inner stream
        /// open and usable.
        /// </summary>
        public override void Close()
        {
            // Hide this method from callers
        }

		/// <summary>
		/// Stream.Dispose calls this override, so disposing the wrapper also leaves the inner
		/// stream open.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Hide this method from callers
		}

		public override long Length
		{
			get
			{
				lock (baseStream)
				{
					return baseStream.Length;
				}
			}
		}

		public override long Position
		{
			get
			{
				lock (baseStream)
				{
					return baseStream.Position;
				}
			}
			set
			{
				lock (baseStream)
				{
					baseStream.Position = value;
				}
			}
		}

        public override int ReadTimeout
        {
            get { return baseStream.ReadTimeout; }
            set { baseStream.ReadTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return baseStream.WriteTimeout; }
            set { baseStream.WriteTimeout = value; }
        }

        #endregion
    }
}
