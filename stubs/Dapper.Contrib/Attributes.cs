// Stand-in for the NuGet package Dapper.Contrib (namespace Dapper.Contrib.Extensions), which the
// registry does not serve. Only the attributes ObriZa uses: [Table("name")] and [Key].
namespace Dapper.Contrib.Extensions;

/// <summary>Names the database table a class is stored in.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class TableAttribute : Attribute
{
    public TableAttribute(string tableName)
    {
        Name = tableName;
    }

    public string Name { get; }
}

/// <summary>Marks the database-generated key property.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class KeyAttribute : Attribute
{
}
