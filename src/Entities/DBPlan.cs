/*
 * Dapper.Contrib entity for table "plan": a named plan linked by adresid, with optional raw data
 * bytes.
 */
using Dapper.Contrib.Extensions;

namespace ObriZa.Entities;

[Table("plan")]
public class DBPlan
{
    [Key] public int id { set; get; }

    public int adresid { set; get; }
    public DateTime laatstgewijzigd { set; get; }
    public string naam { set; get; } = null!;
    public byte[]? data { set; get; }
}
