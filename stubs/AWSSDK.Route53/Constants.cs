// Stand-in for the AWS SDK for .NET's Route 53 constant classes (Amazon.Route53.ChangeAction, RRType):
// the string values the Route 53 REST API uses, on AWSSDK.Core's ConstantClass.
using Amazon.Runtime;

namespace Amazon.Route53;

public sealed class ChangeAction(string value) : ConstantClass(value)
{
    public static readonly ChangeAction DELETE = new("DELETE");
    public static readonly ChangeAction UPSERT = new("UPSERT");
}

public sealed class RRType(string value) : ConstantClass(value)
{
    public static readonly RRType TXT = new("TXT");
}
