using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// AES-GCM encryption and decryption using the GHASH reference algorithm.
	///
	/// AesGcm is not available on .NET Framework 4.7.2. Therefore, AES-GCM is
	/// implemented manually by composing AES-ECB single-block transforms with
	/// AES-CTR for encryption and the GHASH reference algorithm for authentication,
	/// per NIST SP 800-38D.
	/// </summary>
	public static class SOLNOTECAesGcm
	{
		public const int tagLength = 16;
		public const int ivLength = 12;

		public static byte[] encrypt(byte[] key, byte[] iv, byte[] plain, byte[] aad = null)
		{
			using (var aes = aesInit(key))
			using (var transform = aes.CreateEncryptor())
			{
				byte[] hash = aesBlock(transform, new byte[16]);
				byte[] cb = SOLNOTECAesGcm.counterBlock(iv);

				byte[] cipher = aesCtr(transform, cb, plain ?? new byte[0]);
				byte[] tag = aesBlock(transform, cb);

				byte[] tagxor = ghash(hash, aad ?? new byte[0], cipher);

				byte[] output = new byte[cipher.Length + tagLength];

				for (int count = 0; count < tagLength; count++)
					tag[count] ^= tagxor[count];

				Buffer.BlockCopy(cipher, 0, output, 0, cipher.Length);
				Buffer.BlockCopy(tag, 0, output, cipher.Length, tagLength);

				return output;
			}
		}

		public static byte[] decrypt(byte[] key, byte[] iv, byte[] cipherAndTag, byte[] aad = null)
		{
			if (cipherAndTag == null || cipherAndTag.Length < tagLength)
				return null;

			using (var aes = aesInit(key))
			using (var transform = aes.CreateEncryptor())
			{
				byte[] hash = aesBlock(transform, new byte[16]);
				byte[] cb = SOLNOTECAesGcm.counterBlock(iv);

				byte[] cipher = new byte[cipherAndTag.Length - tagLength];
				Buffer.BlockCopy(cipherAndTag, 0, cipher, 0, cipher.Length);

				byte[] tag = aesBlock(transform, cb);
				byte[] tagxor = ghash(hash, aad ?? new byte[0], cipher);

				int mismatch = 0;
				for (int count = 0; count < tagLength; count++)
					mismatch |= tag[count] ^ tagxor[count] ^ cipherAndTag[cipher.Length + count];

				if (mismatch != 0)
					return null;

				return aesCtr(transform, cb, cipher);
			}
		}

		/// <summary>
		/// Create a single-use AES instance suitable for ECB operations. Callers are
		/// responsible for disposing the returned instance.
		/// </summary>
		private static Aes aesInit(byte[] key)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			var aes = Aes.Create();

			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.Key = key;

			return aes;
		}

		private static byte[] aesBlock(ICryptoTransform transform, byte[] block)
		{
			byte[] output = new byte[tagLength];

			if (transform.TransformBlock(block, 0, tagLength, output, 0) != tagLength)
				throw new CryptographicException("AES block transform failed");

			return output;
		}

		private static byte[] counterBlock(byte[] iv)
		{
			if (iv == null || iv.Length != ivLength)
				throw new ArgumentException(String.Format("IV must be {0} bytes", ivLength), "iv");

			byte[] block = new byte[tagLength];

			Buffer.BlockCopy(iv, 0, block, 0, ivLength);
			block[tagLength - 1] = 1;

			return block;
		}

		/// <summary>
		/// Apply the GCM counter-mode keystream, encrypting and decrypting with the
		/// same operation (XOR with the keystream).
		/// </summary>
		private static byte[] aesCtr(ICryptoTransform transform, byte[] icb, byte[] data)
		{
			byte[] output = new byte[data.Length];
			byte[] inc = (byte[])icb.Clone();

			int offset, index;
			byte octet;

			for (offset = 0; offset < data.Length; offset += tagLength)
			{
				for (index = (tagLength - 1); index >= SOLNOTECAesGcm.ivLength; index--)
				{
					unchecked { octet = (byte)(inc[index] + 1); }
					inc[index] = octet;

					if (octet != 0)
						break;
				}

				byte[] keystream = aesBlock(transform, inc);
				int length = Math.Min(tagLength, data.Length - offset);

				for (index = 0; index < length; index++)
					output[offset + index] = (byte)(data[offset + index] ^ keystream[index]);
			}

			return output;
		}

		/// <summary>
		/// GHASH reference implementation following SP800-38D section 6.4. Uses bit-by-bit
		/// multiplication in GF(2^128) to avoid lookup tables.
		/// </summary>
		private static byte[] ghash(byte[] h, byte[] aad, byte[] data)
		{
			ulong xl, xh;
			int offset;

			ulong hh = readUint64(h, 0);
			ulong hl = readUint64(h, 8);

			xh = 0; xl = 0;

			byte[][] groups = new byte[2][];
			groups[0] = aad;
			groups[1] = data;

			int index;

			for (index = 0; index < groups.Length; index++)
			for (offset = 0; offset < groups[index].Length; offset += tagLength)
			{
				// X = X XOR c
				byte[] input = new byte[tagLength];
				Buffer.BlockCopy(groups[index], offset, input, 0, Math.Min(tagLength, groups[index].Length - offset));
				xh ^= readUint64(input, 0);
				xl ^= readUint64(input, 8);

				// X = X * H (GF(2^128) multiplication)
				gfMultiply(ref xh, ref xl, hh, hl);
			}

			// length block: bit lengths of AAD and data
			xh ^= (ulong)aad.Length * 8;
			xl ^= (ulong)data.Length * 8;

			gfMultiply(ref xh, ref xl, hh, hl);

			byte[] result = new byte[tagLength];

			writeUint64(xh, result, 0);
			writeUint64(xl, result, 8);

			return result;
		}

		/// <summary>
		/// X = X * H in GF(2^128), bit by bit.
		/// </summary>
		private static void gfMultiply(ref ulong xh, ref ulong xl, ulong hh, ulong hl)
		{
			ulong rh = 0, rl = 0;
			ulong yh = hh, yl = hl;
			ulong rn;

			for (int bit = 0; bit < 128; bit++)
			{
				if ((((bit < 64) ? (xh >> (63 - bit)) : (xl >> (127 - bit))) & 1) == 1)
				{
					rh ^= yh; rl ^= yl;
				}

				rn = yl & 1;
				yl = (yl >> 1) | (yh << 63);
				yh = yh >> 1;

				if (rn == 1)
					yh ^= unchecked((ulong)0xe100000000000000);
			}

			xh = rh; xl = rl;
		}

		private static ulong readUint64(byte[] array, int offset)
		{
			ulong n = 0;

			for (int i = 0; i < 8; i++)
				n = (n << 8) | array[offset + i];

			return n;
		}

		private static void writeUint64(ulong n, byte[] array, int offset)
		{
			for (int i = 7; i >= 0; i--)
			{
				array[offset + i] = (byte)n;
				n = n >> 8;
			}
		}
	}

	/// <summary>
	/// SOLNOTEC Logic analog value with raise/lower, ramp and percentage
	/// conversion helpers.
	/// </summary>
	public class SOLNOTECAnalog : IDisposable
	{
		#region Constructor

		public SOLNOTECAnalog()
		{
			Min = 0;
			Max = 100;
			incrementTimer = 100;
			startTimer = 250;
		}

		#endregion

		#region Events

		public event SOLNOTECAnalogChanged onAnalog;

		#endregion

		#region Public Constant Propertys

		/// <summary>
		/// crestron constant for 0%
		/// </summary>
		public const ushort Crestron0Percent = 0;
		/// <summary>
		/// crestron constant for 1%
		/// </summary>
		public const ushort Crestron1Percent = 658;
		/// <summary>
		/// crestron constant for 99%
		/// </summary>
		public const ushort Crestron99Percent = 65142;
		/// <summary>
		/// crestron constant for 100%
		/// </summary>
		public const ushort Crestron100Percent = 65535;
		#endregion

		#region Public Methods

		public override string ToString()
		{
			return string.Format("{0} : {1}", base.ToString(), uShortValue);
		}

		#region bool based triggering

		/// <summary>
		/// Begin or end a raise of the percentage value
		/// </summary>
		/// <param name="press">true= start pressing. false = stop pressing.</param>
		public void Raise(bool press)
		{
			if (press)
				Start(true);
			else
				Stop();
		}

		/// <summary>
		/// Begin or end a lowering of the percentage value
		/// </summary>
		/// <param name="press">true= start pressing. false = stop pressing.</param>
		public void Lower(bool press)
		{
			if (press)
				Start(false);
			else
				Stop();
		}

		/// <summary>
		/// Set the Value using a ushort directly from a fusion device
		/// </summary>
		/// <param name="analog">A fusion compatible level</param>
		public void updateAnalog(ushort analog)
		{
			lock (propsLock)
			{
				privateSetValue(analog);
			}
			privateRaiseOutput();
		}

		#endregion

		#region Control modifiers

		/// <summary>
		/// Stops the ramp/raise/lower process
		/// </summary>
		public void Stop()
		{
			lock (propsLock)
			{
				privateStopTimer();
			}
		}

		/// <summary>
		/// Stop the object on dispose.
		/// </summary>
		public void Dispose()
		{
			Stop();
		}

		/// <summary>
		/// Slowly change from currentValue to Target over roughly 2 seconds
		/// </summary>
		/// <param name="target">the target for the slow moving value.</param>
		public void Ramp(ushort target)
		{
			lock (propsLock)
			{
				this.privateStopTimer();
				if (target != this._uShortValue)
				{
					double num = 2000.0 / Math.Abs(target - this._uShortValue);
					int increment = 1;
					if (num < 150.0)
					{
						increment = (int)Math.Round(150.0 / num) + 1;
						num = 150.0;
					}
					bool adjustUp = target > this._uShortValue;
					int id = this._OperationId;
					this._OperationTimer = new System.Timers.Timer(num);
					this._OperationTimer.AutoReset = true;
					this._OperationTimer.Elapsed += delegate (object o, System.Timers.ElapsedEventArgs e)
					{
						lock (this.propsLock)
						{
							if (this._OperationId != id)
							{
								return;
							}
							if (adjustUp)
							{
								if (this._uShortValue + increment >= target)
								{
									this.privateStopTimer();
									this.privateSetValue(target);
								}
								else
								{
									this.privateSetValue((ushort)(this._uShortValue + increment));
								}
							}
							else if (this._uShortValue < (ushort)increment)
							{
								this.privateStopTimer();
								this.privateSetValue(target);
							}
							else if ((ushort)(this._uShortValue - increment) <= target)
							{
								this.privateStopTimer();
								this.privateSetValue(target);
							}
							else
							{
								this.privateSetValue((ushort)(this._uShortValue - increment));
							}
						}
						this.privateRaiseOutput();
					};
					this._OperationTimer.Start();
					return;
				}
				this.privateSetValue(target);
			}
			privateRaiseOutput();
		}

		#endregion

		#region Utility Conversions

		/// <summary>
		/// Convert a scaled percentage to its underlying Crestron equivalent.
		/// </summary>
		/// <param name="percentage">percentage to change</param>
		/// <returns>crestron value 0-65535</returns>
		public static ushort ToCrestron(int percentage)
		{
			if (percentage <= 0)
			{
				return Crestron0Percent;
			}
			if (percentage >= 100)
			{
				return Crestron100Percent;
			}
			return (ushort)(percentage * Crestron1Percent);
		}

		/// <summary>
		/// Convert the raw crestron analog to a standard percentage 0-100
		/// </summary>
		/// <param name="percentage">crestron value 0-65535</param>
		/// <returns>percentage 0-100</returns>
		public static ushort FromCrestron(ushort percentage)
		{
			if (percentage == Crestron100Percent)
			{
				return 100;
			}
			return (ushort)(((float)percentage / Crestron1Percent) + 0.5f);
		}

		/// <summary>
		/// scale a short value to a new range
		/// </summary>
		public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
		{
			if (inHigh == inLow)
			{
				return outLow;
			}
			return (short)(((float)(value - inLow) / (float)(inHigh - inLow) * (outHigh - outLow)) + outLow);
		}

		public ushort IncrementCrestron(ushort percentage)
		{
			if (percentage < this.Max)
			{
				percentage++;
			}
			return percentage;
		}

		public ushort DecrementCrestron(ushort percentage)
		{
			if (percentage > this.Min)
			{
				percentage = (ushort)(percentage - 1);
			}
			return percentage;
		}

		#endregion

		#endregion

		#region Members

		/// <summary>
		/// common center point for changing the value and counting the change
		/// for output reporting
		/// </summary>
		/// <param name="value">value to place into the local prop</param>
		private void privateSetValue(ushort value)
		{
			_uShortValue = value;
			_OperationCounter++;
		}

		/// <summary>
		/// stop the local Timer/iterative action process
		/// </summary>
		private void privateStopTimer()
		{
			_OperationId++;
			if (_OperationTimer != null)
			{
				_OperationTimer.Stop();
				_OperationTimer.Dispose();
				_OperationTimer = null;
			}
		}

		/// <summary>
		/// start a raise or lower operation, stepping once immediately and
		/// continuing on a timer.
		/// </summary>
		/// <param name="RaiseFlag">did this call start a raise command</param>
		private void Start(bool RaiseFlag)
		{
			lock (this.propsLock)
			{
				this.privateStopTimer();
				if (this.Step(RaiseFlag))
				{
					int id = this._OperationId;
					this._OperationTimer = new System.Timers.Timer(Math.Max((int)this.startTimer, 1));
					this._OperationTimer.AutoReset = false;
					this._OperationTimer.Elapsed += delegate (object o, System.Timers.ElapsedEventArgs e)
					{
						lock (this.propsLock)
						{
							if ((this._OperationId == id) && this.Step(RaiseFlag))
							{
								int to = (RaiseFlag ? (this.Min - this._uShortValue) : (this.Max - this._uShortValue)) * this.incrementTimer;
								if (to < 0)
								{
									to = -to;
								}
								if (to > (10 * this.incrementTimer))
								{
									to = 10 * this.incrementTimer;
								}
								this._OperationTimer.Interval = to;
								this._OperationTimer.Start();
							}
						}
						this.privateRaiseOutput();
					};
					this._OperationTimer.Start();
				}
			}

			privateRaiseOutput();
		}

		/// <summary>
		/// Advance the "raise/lower" operation.  unlike Ramp using timers this
		/// module uses the  same timer over and over until cancelled.
		/// </summary>
		/// <param name="raise">true to raise, false to lower</param>
		/// <returns>should the timer continue</returns>
		private bool Step(bool raise)
		{
			ushort previousValue = this._uShortValue;
			ushort nextValue;
			if (raise)
			{
				nextValue = previousValue < Max ? (ushort)(previousValue + 1) : Max;
			}
			else
			{
				nextValue = previousValue > Min ? (ushort)(previousValue - 1) : Min;
			}
			this.privateSetValue(nextValue);
			return raise ? nextValue < Max : nextValue > Min;
		}

		/// <summary>
		/// as necessary, report that the value has changed
		/// </summary>
		private void privateRaiseOutput()
		{
			while (System.Threading.Interlocked.CompareExchange(ref _OutputSessions, 1, 0) == 0)
			{
				try
				{
					ushort value;
					for (; ; )
					{
						lock (this.propsLock)
						{
							if (this._OperationCounter == this._OutputCounter)
							{
								break;
							}
							this._OutputCounter = this._OperationCounter;
							value = this._uShortValue;
						}
						if (onAnalog != null)
						{
							try
							{
								onAnalog(value);
							}
							catch (Exception ex)
							{
								onException?.Invoke("AliasOutput", ex);
							}
						}
					}
				}
				finally
				{
					System.Threading.Volatile.Write(ref _OutputSessions, 0);
				}
				lock (propsLock)
				{
					if (_OperationCounter == _OutputCounter)
					{
						break;
					}
				}
			}
		}

		#endregion

		#region Fields

		// error callback
		public Action<string, Exception> onException;
		/// <summary>
		/// hold the max value of this analog
		/// </summary>
		private ushort _Max;
		/// <summary>
		/// hold the min value of this analog
		/// </summary>
		private ushort _Min;
		/// <summary>
		/// time between automatic increment triggers
		/// </summary>
		private ushort _Increment;
		/// <summary>
		/// time before the increment trigger starts
		/// auto incrementing
		/// </summary>
		private ushort _Start;
		// value scaled properly for the number system
		private ushort _uShortValue;
		// lock tracking for async utility methods
		private readonly object propsLock = new object();
		// timer handling for auto update operations
		private System.Timers.Timer _OperationTimer;
		// incremented on every local operation as a progress counter
		private int _OperationCounter;
		// used to execute output for the registerd devices
		private int _OutputCounter;
		// a cancelation key which can be incremented asynch style
		// to cancel off any old operations
		private int _OperationId;
		// interlocked counter to track session start
		private int _OutputSessions;

		#endregion

		#region Properties

		/// <summary>
		/// lower raise value
		/// </summary>
		public ushort Min
		{
			get { return _Min; }
			set
			{
				_Min = value;
			}
		}

		/// <summary>
		/// maximum raise value
		/// </summary>
		public ushort Max
		{
			get { return _Max; }
			set
			{
				_Max = value;
			}
		}

		/// <summary>
		/// timer for the incrementing clock
		/// </summary>
		public ushort incrementTimer
		{
			get { return _Increment; }
			set
			{
				_Increment = value;
			}
		}

		/// <summary>
		/// timer for the 1st incrementing clock reset
		/// </summary>
		public ushort startTimer
		{
			get { return _Start; }
			set
			{
				_Start = value;
			}
		}

		/// <summary>
		/// gets the value as a Hex ushort .. 0-65535
		/// </summary>
		public ushort uShortValue
		{
			get
			{
				lock (propsLock)
				{
					return _uShortValue;
				}
			}
			set
			{
				lock (propsLock)
					_uShortValue = value;
			}
		}

		#endregion
	}
}
