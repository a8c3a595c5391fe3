/*
 * Dapper.Contrib entity for rows of table "adres": a street address tied to a project, with a
 * change time, optional parcel JSON and an L72X/L72Y coordinate pair.
 */
using Dapper.Contrib.Extensions;

namespace ObriZa.Entities;

[Table("adres")]
public class Adres
{
    [Key] public int id { set; get; }

    public int projectId { set; get; }
    public string straat { set; get; } = null!;
    public string nummer { set; get; } = null!;
    public string postcode { set; get; } = null!;
    public string gemeente { set; get; } = null!;
    public DateTime changedOn { set; get; }
    public string? perceelJSON { set; get; }
    public decimal L72X { set; get; }
    public decimal L72Y { set; get; }

    /// <summary>
    /// Builds an unsaved address for project pId with empty text fields and zero coordinates,
    /// already stamped as changed.
    /// </summary>
    public static Adres New(int pId)
    {
        var addr = new Adres()
        {
            projectId = pId,
            straat = "",
            nummer = "",
            postcode = "",
            gemeente = "",
            L72X = 0m,
            L72Y = 0m
        };
        addr.SetChanged();
        return addr;
    }

    public MapVec GetPos()
    {
        return new MapVec(L72X, L72Y);
    }

    public void SetChanged()
    {
        // Uses local time, not UTC.
        changedOn = DateTime.Now;
    }
}
