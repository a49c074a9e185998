/*
 * Wraps one item to be printed and, once SetPrinted is called, records the page number, location
 * and size it was drawn at. Printed stays false until then, and ToString shows the wrapped item.
 */
using System.Drawing;
using PeldaZo.AutoTraq.DBO;

namespace PeldaZo.AutoTraq.Printing
{
	public class PrintJobLineItem< T >
	{
		public PrintJobLineItem( T item )
		{
			Item = item;
			Printed = false;
		}

		public T Item { get; private set; }

		public bool Printed { get; private set; }

		public int PageNumber { get; private set; }

		/// <summary>
		/// Gets the location this line item was printed at.
		/// </summary>
		public PointF LocationOnPage { get; private set; }

		public SizeF PrintedSize { get; private set; }

		internal void SetPrinted( int pageNumber, PointF locationOnPage, SizeF printedSize )
		{
			LocationOnPage = locationOnPage;
			PageNumber = pageNumber;
			Printed = true;
			PrintedSize = printedSize;
		}

		public override string ToString()
		{
			return string.Format( "{0}", Item );
		}
	}
}
