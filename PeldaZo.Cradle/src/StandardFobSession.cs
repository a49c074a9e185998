/*
 * Handles a session for a standard route or zone fob. It accepts a 7-byte first message, checks
 * its additive checksum and takes a 4-byte key code from it. It then reports that key code to the
 * host. A non-blank zone key goes on to RquestConfirmInit, and every other fob ends the session.
 * The confirm-init reply is checked the same way and compared against fixed byte patterns that
 * raise session errors. The FobMaybeG1 and FobMaybeAC flags are set by the initial handler and
 * read only later by the confirm-init handler.
 */
using System;
using PeldaZo.DBO;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;

namespace PeldaZo.Cradle
{
	public sealed class StandardFobSession : Session
	{
		public bool FobMaybeG1 { get; private set; }
		public bool FobMaybeAC { get; private set; }

		public static Session Initializer(byte[] readBuffer, ISessionHost host)
		{
			// Returns null when the buffer does not match, so no session of this type is created.
			if (readBuffer.Length == 7)
			{
				if (readBuffer[5] == 0x04 ||
					(readBuffer[5] == 0x03) && ((readBuffer[2] & 0x80) == 0))
				{
					// We will look at the fob's status byte to see
					// whether it is a route key or a zone key
					return new StandardFobSession(host);
				}
			}

			return null;
		}

		protected StandardFobSession(ISessionHost host)
			: base(host)
		{
		}

		protected override bool CanHandleInitialFobMessage(byte[] readBuffer)
		{
			return readBuffer.Length == 7 && (readBuffer[5] == 0x04 || readBuffer[5] == 0x03 && ((readBuffer[2] & 0x80) == 0));
		}

		protected override bool HandleInitialFobMessage(byte[] readBuffer)
		{
			// Byte addition wraps, so every byte including the checksum byte must sum to 0 mod
			// 256; for example, 0xFE plus 0x02 gives 0.
			byte checksum = 0;
			for (int i = 0; i < readBuffer.Length; ++i)
			{
				checksum += readBuffer[i];
			}

			if ((checksum & 0xFF) != 0)
			{
				return false;
			}

			// The key code is bytes 1 to 4 of the message.
			byte[] keycode = new byte[4];
			Array.Copy(readBuffer, 1, keycode, 0, keycode.Length);

			IFobType fobType = null;
			if (readBuffer[5] == 0x04)
			{
				fobType = FobTypeFactory.StandardRoute;
			}
			else
			{
				// This writes 0x05 over byte 5 in the caller's own buffer.
				readBuffer[5] = 0x05;
				FobMaybeG1 = (keycode[0] == 0x01);
				FobMaybeAC = (keycode[0] == 0x03);
				fobType = FobTypeFactory.StandardZone;
			}

			CurrentFobInfo = FobFactory.FobInfoFromBytes(keycode, fobType);
			// The available parts are set before the host is notified, so the host sees a
			// consistent state.
			CurrentFobInfoPartsAvailable = FobInfoParts.KeyCode;
			_sessionHost.SESSION_HOST_NOTIFY_FOBINFORMATION_AVAILABLE(this, FobInfoParts.KeyCode, null);

			// This hack removes the need for a client stye acknowledge by forcing the cradle to send
			// request 2 as soon as it's finished writing a 6-byte zone key
			if (!CurrentFobInfo.IsBlankKey() && (fobType == FobTypeFactory.StandardZone))
			{
				_sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, CurrentCommand, CommandCompleteMode.Success, CradleCommand.RquestConfirmInit);
			}
			else
			{
				_sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, CurrentCommand, CommandCompleteMode.Success, CradleCommand.EndSession);
			}

			return true;
		}

		protected override bool HandleCommandComplete(byte[] readBuffer)
		{
			byte checksum = 0;
			for (int i = 0; i < readBuffer.Length; ++i)
			{
				checksum += readBuffer[i];
			}

			if ((checksum & 0xFF) != 0)
			{
				return false;
			}

			// Only a RquestConfirmInit reply of exactly the expected length is accepted. Any other
			// reply returns false.
			if (CurrentCommand == CradleCommand.RquestConfirmInit && readBuffer.Length == CurrentCommand.ExpectedResponseLength)
			{
				HandleConfirmInitDataReceived(readBuffer);
				return true;
			}
			else
			{
				return false;
			}
		}

		protected override bool HandleCommandTimeout()
		{
			return false;
		}

		private void HandleConfirmInitDataReceived(byte[] readBuffer)
		{
			CommandCompleteMode mode = CommandCompleteMode.Success;

			// Check for data encryption key = a8 b9 db 46 -> this is intended to be a G1 key
			if (readBuffer[5] == 0xa8 &&
				readBuffer[6] == 0xb9 &&
				readBuffer[7] == 0xdb &&
				readBuffer[8] == 0x46)
			{
				AddSessionError(ErrorMessage.FirstGenStdKey);
				mode = CommandCompleteMode.Error;
			}
			else if (readBuffer[5] == 0xdd &&
				readBuffer[6] == 0x11 &&
				readBuffer[7] == 0x98 &&
				readBuffer[8] == 0xe6)
			{
				// FobMaybeG1 takes priority. The AC error also needs distributor ID 0x03, and if
				// neither flag applies the mode stays Success.
				if (FobMaybeG1)
				{
					AddSessionError(ErrorMessage.NewStandardKeyLooksLikeGen1);
					mode = CommandCompleteMode.Error;
				}
				else if (FobMaybeAC && CurrentFobInfo.Distributor.DistributorID == 0x03)
				{
					AddSessionError(ErrorMessage.SpecialStandardKeyForAC);
					mode = CommandCompleteMode.Error;
				}
			}

			// The session ends after confirm-init whatever the mode is.
			_sessionHost.SESSION_HOST_NOTIFY_COMMAND_COMPLETE(this, CurrentCommand, mode, CradleCommand.EndSession);
		}
	}
}
