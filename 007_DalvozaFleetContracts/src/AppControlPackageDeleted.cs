namespace Dalvoza.Fleet.Contracts;

/// <summary>The result of deletion: how many rules were retired and how many reviews were reset.</summary>
public sealed record AppControlPackageDeleted(Guid PackageId, int RulesRetired, int ReviewsReset);
