namespace CommonElements {
  /// <summary>
  /// The platforms that icons are made for; each has one row in the database's platforms table.
  /// </summary>
  public enum OSTypes {
    Windows10,
    Windows81,
    IOS7,
    Android4
  }
}
