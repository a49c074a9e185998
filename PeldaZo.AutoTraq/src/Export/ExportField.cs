using System;

namespace PeldaZo.AutoTraq.Export {
  /// <summary>
  /// Represents a field that can be exported to a file or other source. This is used by the UI to
  /// allow the user to select fields to be included in the output.  The entire list can be included
  /// so that users can pick more than one criteria to narrow down, for example, how to sort the 
  /// export.
  /// </summary>
  public class ExportField {


    public ExportField(string key, string title, bool mandatory) {

      this.Key = key;
      this.Title = title;
      this.Mandatory = mandatory;

    }


    /// <summary>
    /// Gets the key.
    /// </summary>
    /// <value>The key.</value>
    public string Key {
      get;
      private set;
    }


    /// <summary>
    /// Gets the title.
    /// </summary>
    /// <value>The title.</value>
    public string Title {
      get;
      private set;
    }


    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="ExportField"/> is selected.
    /// </summary>
    /// <value><c>true</c> if selected; otherwise, <c>false</c>.</value>
    public bool Selected {
      get;
      set;
    }


    /// <summary>
    /// Gets a value indicating whether this <see cref="ExportField"/> is mandatory.
    /// </summary>
    /// <value><c>true</c> if mandatory; otherwise, <c>false</c>.</value>
    public bool Mandatory {
      get;
      private set;
    }


    /// <summary>
    /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance;
    /// otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object obj) {

      // obj is cast with "as", so an object of another type becomes null and compares unequal.
      ExportField other = obj as ExportField;
      if (Object.ReferenceEquals(other, this))
        return true;

      if (Object.ReferenceEquals(other, null))
        return false;

      // Equality ignores Title and Mandatory: two fields are equal when their keys match without
      // regard to case and their Selected flags are the same.
      return String.Compare(this.Key, other.Key, true) == 0 && this.Selected == other.Selected;
    }


    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures
    /// like a hash table.
    /// </returns>
    public override int GetHashCode() {

      // The hash uses only Key. Selected and Title can differ between fields that hash the same.
      return StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.Key);
    }


    public override string ToString() {

      // The title is what list controls display for this field.
      return this.Title;

    }


  }


}
