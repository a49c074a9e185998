/*
 * Draws audit events as a printed table. PrintTableHeader writes four column titles, and PrintItem
 * draws one event per call, adding a gray lock or fob-safe header line whenever the event's lock
 * ID differs from the one drawn before. The _lastLockID field carries that comparison from call to
 * call, so events must arrive grouped by lock for each lock to get a single header. Both methods
 * use one column layout: the user name sits at the left indent plus 15, and fob, time and status
 * sit 440, 260 and 110 units left of the right edge. Each drawn row is recorded on its line item
 * through SetPrinted.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.DBO;
using PeldaZo.DBO.Audit;

namespace PeldaZo.AutoTraq.Printing
{
	public class AuditTrailsAutoPrintJob : AutoPrintJob<IAuditEvent>
	{
		/// <summary>
		/// Used to track changes so that when we start printing a new lock's section of info we can print the lock/user info header.
		/// </summary>
		private int _lastLockID;

		/// <summary>
		/// Initializes a new instance of the <see cref="AuditTrailsAutoPrintJob"/> class.
		/// </summary>
		/// <param name="jobName">Name of the job.</param>
		public AuditTrailsAutoPrintJob( string jobName )
			: base( jobName )
		{
			Log.LogMessageVerbose( 5, "AutoPrintJob.AuditTrails", "An auto print job named {0} was just created", jobName );
		}

		/// <summary>
		/// Gets the title.
		/// </summary>
		/// <returns></returns>
		public override string GetTitle()
		{
			return "Audit Trails AutoPrint";
		}

		/// <summary>
		/// Prints the table header.
		/// </summary>
		/// <param name="g">The g.</param>
		/// <param name="bounds">The bounds.</param>
		/// <param name="indentX">The indent X.</param>
		/// <param name="offsetY">The offset Y.</param>
		/// <returns></returns>
		protected override float PrintTableHeader( Graphics g, RectangleF bounds, int indentX, float offsetY )
		{
			Font tableHeaderFont = new Font( "Verdana", 10, FontStyle.Bold );
			Brush black = Brushes.Black;
			float xPos;
			SizeF size = g.MeasureString( "User Name", tableHeaderFont );
			xPos = ( bounds.Left + indentX ) + 15; //left
			g.DrawString( "User Name", tableHeaderFont, black, new PointF( xPos, offsetY ) );
			xPos += 200;
			// Fob, Time and Status are placed from the right edge, not from the user column, and
			// must match the positions PrintItem uses for its row values.
			xPos = ( bounds.Right - 440 ); //center
			g.DrawString( "Fob", tableHeaderFont, black, new PointF( xPos, offsetY ) );
			xPos += 180;
			g.DrawString( "Time", tableHeaderFont, black, new PointF( xPos, offsetY ) );
			xPos += 150;
			g.DrawString( "Status", tableHeaderFont, black, new PointF( xPos, offsetY ) );
			xPos += 100;
			Log.LogMessageVerbose( 6, "AutoPrintJob.AuditTrails", "Printing table header for page {0}", CurrentPageNumber );
			// Only the "User Name" label's height is returned, as the height of the header row.
			return size.Height;
		}

		/// <summary>
		/// Prints the item items.
		/// </summary>
		/// <param name="g">The g.</param>
		/// <param name="bounds">The bounds.</param>
		/// <param name="indentX">The indent X.</param>
		/// <param name="offsetY">The offset Y.</param>
		/// <param name="font">The font.</param>
		/// <param name="lineItem">The item.</param>
		protected override void PrintItem( Graphics g, RectangleF bounds, int indentX, float offsetY, Font font, PrintJobLineItem<IAuditEvent> lineItem )
		{
			IAuditEvent lockItem = lineItem.Item;
			SizeF sizeHolder = new SizeF( 0, 0 );
			float lockHeaderPadding = 0;

			// offsetX moves rightwards across the lock header line only. The event row uses its
			// own horizontalOffset, so header fields never shift the row columns.
			float offsetX = ( bounds.Left + indentX );
			//print the lock detail row if we need to
			if( lockItem.AccessedLock.LockID != _lastLockID )
			{
				// _lastLockID starts at 0, so the first event gets a header unless its lock ID is
				// 0. It is only changed here, so a lock whose events continue onto a new page gets
				// no repeated header.
				_lastLockID = lockItem.AccessedLock.LockID;
				lockHeaderPadding = 10;
				offsetY += lockHeaderPadding;
				// The header is drawn only when this cast gives a non-null lock; otherwise
				// sizeHolder stays zero and the row is drawn directly at offsetY.
				IAutoTraqLockInformation lockInfo = (IAutoTraqLockInformation)lockItem.AccessedLock;
				if( lockInfo != null )
				{
					string lockName = "";
					if( lockItem.AccessedLock.IsFobSafe )
					{
						lockName = "Fob Safe: " + lockItem.AccessedLock.LockID;
						string userName = "";
						if( lockInfo.AssignedUser != null )
						{
							// A blank or whitespace full name is shown as " -- ", and a missing
							// assigned user as "--".
							userName += String.IsNullOrWhiteSpace( lockInfo.AssignedUser.GetFullName() ) ? " -- " : lockInfo.AssignedUser.GetFullName();
						}
						else
						{
							userName += "--";
						}

						g.DrawString( lockName, font, Brushes.DimGray, new PointF( offsetX, offsetY ) );
						offsetX += 200;
						g.DrawString( "Assigned to: ", font, Brushes.DimGray, new PointF( offsetX, offsetY ) );
						SizeF sizeAssignedLabel = g.MeasureString( "Assigned to: ", font );
						offsetX += sizeAssignedLabel.Width + 10;
						g.DrawString( userName, font, Brushes.Black, new PointF( offsetX, offsetY ) );
					}
					else
					{
						lockName = "Lock: " + lockItem.AccessedLock.LockID;
						g.DrawString( lockName, font, Brushes.DimGray, new PointF( offsetX, offsetY ) );
						offsetX += 200;

						//print the assetNumber, customerName, and location if we need to.
						if( PrintPreferences != null )
						{
							// Fields are drawn in PrintPreferences order, and names other than the
							// three matched strings are ignored. Each drawn field advances offsetX
							// by its label width plus 5 and its value width plus 15.
							foreach( string field in PrintPreferences.Fields )
							{
								if( field == "Asset Number" )
								{
									g.DrawString( "Asset #:", font, Brushes.DimGray, new PointF( offsetX, offsetY ) );
									SizeF size = g.MeasureString( "Asset #:", font );
									offsetX += size.Width + 5;
									string assetNumber = String.IsNullOrWhiteSpace( lockInfo.AssetTag ) ? " -- " : lockInfo.AssetTag;
									g.DrawString( assetNumber, font, Brushes.Black, new PointF( offsetX, offsetY ) );
									size = g.MeasureString( assetNumber, font );
									offsetX += size.Width + 15;
								}
								else if( field == "Customer Number" )
								{
									g.DrawString( "Customer #:", font, Brushes.DimGray, new PointF( offsetX, offsetY ) );
									SizeF size = g.MeasureString( "Customer #:", font );
									offsetX += size.Width + 5;
									string customerTag = String.IsNullOrWhiteSpace( lockInfo.CustomerTag ) ? " -- " : lockInfo.CustomerTag;
									g.DrawString( customerTag, font, Brushes.Black, new PointF( offsetX, offsetY ) );
									size = g.MeasureString( customerTag, font );
									offsetX += size.Width + 15;
								}
								else if( field == "Location" )
								{
									g.DrawString( "Location:", font, Brushes.DimGray, new PointF( offsetX, offsetY ) );
									SizeF size = g.MeasureString( "Location:", font );
									offsetX += size.Width + 5;
									string locationName = String.IsNullOrWhiteSpace( lockInfo.LocationName ) ? " -- " : lockInfo.LocationName;
									g.DrawString( locationName, font, Brushes.Black, new PointF( offsetX, offsetY ) );
									size = g.MeasureString( locationName, font );
									offsetX += size.Width + 15;
								}
							}
						}
					}
					// Only the lock name's height sets the header height. It places the separator
					// line just below the header and shifts the event row down.
					sizeHolder = g.MeasureString( lockName, font );
					g.DrawLine( Pens.LightGray, new PointF( bounds.Left + indentX, offsetY + sizeHolder.Height + 1 ), new PointF( bounds.Right, offsetY + sizeHolder.Height + 1 ) );
				}
			}

			//then print the actuall access information
			bool isKeyPad = lockItem.AccessedLock.IsFobSafe && lockItem.AccessFob.Type.CompareTo( lockItem.AccessFob.Type.GetFactory().FobSafeKeypadEmulator ) == 0;
			string userFullName = lockItem.User != null ? lockItem.User.GetFullName() : "No User Assigned";
			if( !lockItem.AccessFob.IsAutotraq() )
			{
				userFullName = "Non AutoTraq Fob";
			}

			// Successful accesses are shown in gray and every other access type in black. That
			// brush colours both the time and status columns.
			Brush brush = Brushes.DimGray;

			string statusInfo = "";
			if( lockItem.AccessType == AccessType.Success )
			{
				statusInfo = "OK";
			}
			else
			{
				brush = Brushes.Black;
				if( lockItem.AccessType.HasFlag( AccessType.Lock ) )
				{
					// Every flag appends a three-character " + " prefix, and the prefix is
					// stripped afterwards.
					statusInfo += " + L";
				}
				if( lockItem.AccessType.HasFlag( AccessType.Unlock ) )
				{
					statusInfo += " + U";
				}
				if( lockItem.AccessType.HasFlag( AccessType.BadRequestFormat ) )
				{
					statusInfo += " + BR";
				}
				if( lockItem.AccessType.HasFlag( AccessType.BadAccess ) )
				{
					statusInfo += " + BA";
				}
				if( lockItem.AccessType.HasFlag( AccessType.LockBusy ) )
				{
					statusInfo += " + LB";
				}
				// Dropping the first three characters removes the leading separator, so " + U +
				// BA" becomes "U + BA" and " + L + LB" becomes "L + LB". An empty result stays
				// empty.
				statusInfo = statusInfo.Length > 3 ? statusInfo.Substring( 3 ) : statusInfo;
			}

			// These overrides come last, so fob-safe events never show the flag summary. Keypad
			// events, whose fob type equals the factory's keypad emulator type, read "Unlocked",
			// and other fob-safe events read "Locked", while the brush still follows the access
			// type.
			if( isKeyPad )
			{
				userFullName = "KeyPad Access";
				statusInfo = "Unlocked";
			}
			else if( lockItem.AccessedLock.IsFobSafe )
			{
				statusInfo = "Locked";
			}

			SizeF size1 = g.MeasureString( userFullName, font );
			float horizontalOffset = bounds.Left + indentX + 15;
			// The row sits below the lock header when one was drawn in this call, because
			// sizeHolder holds that header's height and is zero otherwise.
			PointF storedLocation = new PointF( horizontalOffset, offsetY + sizeHolder.Height );
			g.DrawString( userFullName, font, Brushes.DimGray, storedLocation );
			horizontalOffset += 200;
			horizontalOffset = ( bounds.Right - 440 );
			string fobText = lockItem.AccessFob.IsAutotraq() ? $"{lockItem.AccessFob.KeyLabel} - {lockItem.AccessFob.KeyIndex}" : lockItem.AccessFob.KeyLabel;
			g.DrawString( fobText, font, Brushes.Black, new PointF( horizontalOffset, offsetY + sizeHolder.Height ) );
			horizontalOffset += 180;
			// Time is printed only for keypad or AutoTraq-fob events, as a short date followed by
			// 24-hour time; other fobs show a placeholder.
			if( isKeyPad || lockItem.AccessFob.IsAutotraq() )
			{
				g.DrawString( lockItem.AccessTime.ToString( "d" ) + lockItem.AccessTime.ToString( " HH:mm" ), font, brush, new PointF( horizontalOffset, offsetY + sizeHolder.Height ) );
			}
			else
			{
				g.DrawString( "  ---", font, brush, new PointF( horizontalOffset, offsetY + sizeHolder.Height ) );
			}
			horizontalOffset += 150;
			SizeF status2 = g.MeasureString( statusInfo, font );
			g.DrawString( statusInfo, font, brush, new PointF( horizontalOffset, offsetY + sizeHolder.Height ) );
			horizontalOffset += 100;
			Log.LogMessageVerbose( 6, "AutoPrintJob.AuditTrails", "Line item print operation complete for item: {0}", lineItem.Item );
			// The width runs from the left bound to 10 units short of the right edge (Right - 440
			// + 180 + 150 + 100). The height adds the taller of the name and status, the header
			// height and the 10-unit gap: for example 14 + 14 + 10 = 38 when a header was drawn,
			// or 14 alone when none was.
			lineItem.SetPrinted( CurrentPageNumber, storedLocation, new SizeF( horizontalOffset - bounds.Left, Math.Max( size1.Height, status2.Height ) + sizeHolder.Height + lockHeaderPadding ) );
		}
	}

}
