namespace PeldaZo.DBO.Users
{
    /// <summary>
    /// Represents an object that uses an IPhysicalAddress.
    /// </summary>
    public interface IPhysicalAddress
    {
        /// <summary>
        /// The street portion of a physical address
        /// </summary>
        string Street { get; }

        /// <summary>
        /// The second line of the street portion of a physical address
        /// </summary>
        string AddressLine2 { get; }

        /// <summary>
        /// The city portion of a physical address
        /// </summary>
        string City { get; }

        /// <summary>
        /// The state portion of a physical address
        /// </summary>
        string State { get; }

        /// <summary>
        /// The zip code portion of a physical address
        /// </summary>
        string ZipCode { get; }

        /// <summary>
        /// The country portion of a physical address
        /// </summary>
        string Country { get; }

        /// <summary>
        /// A single line formatted string, including line 2 and country if available.
        /// </summary>
        string FormatOneLine();

        /// <summary>
        /// A single line formatted string, optionally including line 2 and/or country if available.
        /// </summary>
        string FormatOneLine(bool includeLine2, bool includeCountry);

        /// <summary>
        /// Returns a multi-line representation of the physical address, excluding Line2 and Country.
        /// </summary>
        /// <returns></returns>
        string FormatMultiLine();

        /// <summary>
        /// Returns a multi-line representation of the physical address, but allows line2 and/or Country
        /// to be optionally included.
        /// </summary>
        /// <param name="includeLine2"></param>
        /// <param name="includeCountry"></param>
        /// <returns></returns>
        string FormatMultiLine(bool includeLine2, bool includeCountry);
    }
}
