namespace BatchBilling.App
{
    /// <summary>
    /// Modal dialog button configuration.
    /// </summary>
    public enum DialogButtons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    /// <summary>
    /// Icon displayed on modal dialogs.
    /// </summary>
    public enum DialogIcon
    {
        None,
        Information,
        Warning,
        Error,
        Question
    }

    /// <summary>
    /// Result returned from a modal dialog.
    /// </summary>
    public enum DialogResult
    {
        /// <summary>
        /// Values are implicit from 0, so OK is 0 and an unassigned or default DialogResult reads
        /// as OK.
        /// </summary>
        OK,
        Cancel,
        Yes,
        No
    }
}
