namespace BatchBilling.App.Session
{
    // Which of the journey's three steps may proceed, said once so it can be tested.
    //
    // Billing from the register may always proceed; any other source requires the
    // workbook to have been chosen.

    public readonly record struct JourneyGate(bool Build, bool Preview, bool Generate)
    {
        public static JourneyGate For(BillingSource source, bool workbookChosen)
        {
            // With a register source all three steps are open even without a workbook; otherwise
            // all three hang on the one choice, so they never differ.
            var ready = source == BillingSource.Register || workbookChosen;
            return new JourneyGate(ready, ready, ready);
        }
    }
}
