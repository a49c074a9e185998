/*
 * Carries one fob's constraints to the cradle as a masked 17-byte field and turns the cradle's
 * reply back into constraints. Serialize stamps the local time, packs the constraints and masks
 * them with the fob's encoded bytes. Deserialize removes the same mask from the reply and parses
 * it.
 */
using System;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;

namespace PeldaZo.Cradle
{
	internal class FobConstraintsCommandParameter : ICradleCommandParameter
	{
		private IFobConstraints _constraints;
		private byte[] _sessionEncodedFobBytes;
		private byte[] _serializedBuffer;
		private bool _eraseFobIndex;
		private TimeSpan _fobTimeZoneOffset;

		internal FobConstraintsCommandParameter(IFobConstraints constraints, IFobInfo fobInfo, bool eraseFobIndex, TimeSpan fobTimezoneOffset)
		{
			_eraseFobIndex = eraseFobIndex;
			_constraints = constraints;			
			this._sessionEncodedFobBytes = fobInfo.EncodedBytes;
			// When erasing a zone Autotraq fob, byte 0 of the encoded bytes is zeroed before it is
			// used as the mask; this writes into the array that EncodedBytes returned.
			if(eraseFobIndex && fobInfo.IsZone() && fobInfo.IsAutotraq())
				this._sessionEncodedFobBytes[0] = 0;
			_fobTimeZoneOffset = fobTimezoneOffset;
		}

		public TimeSpan FobTimezoneOffset
		{
			get
			{
				return _fobTimeZoneOffset;
			}
		}

		public byte[] Serialize() // 17 bytes long user data field
		{
			// Built on the first call only; later calls return the same array with the same time
			// stamp.
			if (_serializedBuffer == null)
			{
				TimeProvider timeProvider = (TimeProvider)PeldaZo.DBO.Factories.Repository.GetFactory(typeof(TimeProvider));
				_serializedBuffer = CradleDecifer.SerializeConstraintsInfo(_constraints, timeProvider.GetLocalTime(), _fobTimeZoneOffset);
				CradleDecifer.HashRefreshMsg(_sessionEncodedFobBytes, _serializedBuffer, 0);
			}
			return _serializedBuffer;
		}

		public object Deserialize(byte[] buffer, int offset)
		{
			// The reply is unmasked in place from index 1, and parsing also starts at index 1, so
			// byte 0 is left untouched.
			CradleDecifer.HashRefreshMsg(_sessionEncodedFobBytes, buffer, 1);
			FobConstraintsModeFactory factory = (FobConstraintsModeFactory)PeldaZo.DBO.Factories.Repository.GetFactory(typeof(FobConstraintsModeFactory));
			return CradleDecifer.DererializeConstraintsInfo(buffer, 1, this._fobTimeZoneOffset, factory);
		}
	}
}
