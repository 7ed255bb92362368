namespace BatchBilling.Mapper.Preview;

/// The client + date + procedure identity of a preview line.
public static class LineKey
{
    /// One line's identity: client id + service day + procedure code.
    public static string For(string clientId, DateOnly day, string procedureCode)
        => $"{clientId}|{day:yyyyMMdd}|{procedureCode}";
}
