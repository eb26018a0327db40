using System.Collections.Generic;

namespace Landedex.Core;

/// <summary>
/// A new client to register.
/// </summary>
public sealed record NewClient(
    long? OfficeId,
    string Surname,
    string GivenName,
    string OtherNames,
    string DateOfBirth,
    long? GenderId,
    long? StaffId,
    string MobileNo,
    string Email,
    long? SourceOfIncomeId,
    long? MaritalStatusId,
    string Address,
    string SubmittedOn,
    long? DocumentTypeId,
    string DocumentKey,
    long LegalFormId = 1,
    string FullName = "",
    string IncorpNumber = "",
    long? BusinessLineId = null,
    string BusinessLineOther = "",
    bool BusinessLineIsOther = false,
    bool IncomeIsOther = false,
    string IncomeOther = "",
    bool MaritalIsOther = false,
    string MaritalOther = "",
    long? AdministrativeUnitId = null,
    IReadOnlyList<NewKin>? Kin = null);
