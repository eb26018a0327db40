/*
 * Defines an immutable record for one kin member's names, contact details, dependency flag,
 * optional age and optional numeric ids.
 */
using System;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace Landedex.Core
{
    /// <summary>
    /// Equality compares every field by value, and DateOfBirth is kept as unparsed text rather than
    /// a date type.
    /// </summary>
    public sealed record NewKin(string FirstName, string MiddleName, string LastName, string Qualification , Nullable<int> Age , bool IsDependent, Nullable<long> RelationshipId , Nullable<long> GenderId,Nullable<long> ProfessionId, Nullable<long> MaritalStatusId , string MobileNumber ,string Email , string DateOfBirth);
}
