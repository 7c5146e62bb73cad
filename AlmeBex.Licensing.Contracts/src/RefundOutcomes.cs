/*
 * The two refund outcome values, as lowercase string constants.
 */
namespace AlmeBex.Licensing.Contracts;

public static class RefundOutcomes
{
    public const string Terminate = "terminate";
    public const string Retain = "retain";
}
