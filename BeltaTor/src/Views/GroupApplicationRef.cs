/*
 * Immutable record identifying a group by id and name, with a loan flag.
 */
namespace BeltaTor.Views;

public sealed record GroupApplicationRef(long GroupId, string GroupName, bool Loan);
