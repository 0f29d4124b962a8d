using System;

namespace EARfit5.Models
{
    /// <summary>Translates a text into the current language.</summary>
    public interface ITranslator
    {
        string GetValue(string text);
    }

    /// <summary>Root of all stored models; holds the translator shared by them.</summary>
    public abstract class BaseModel
    {
        public static ITranslator Translator { get; set; }
    }

    /// <summary>A stored model identified by a key of type K.</summary>
    public abstract class BaseModel<K> : BaseModel
    {
        public K Id { get; set; }
    }

    /// <summary>The version row of a store: major and minor number, notes and last sync date.</summary>
    public abstract class BaseVersion<K> : BaseModel<K>
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public string Notes { get; set; }
        public DateTime LastSyncDate { get; set; }
    }

    /// <summary>The version of the products store, converted from Tbl_VersionProducts.</summary>
    public class VersionProducts : BaseVersion<long>
    {
    }

    /// <summary>The version of the results store, converted from tbl_VersionResults.</summary>
    public class VersionResults : BaseVersion<Guid>
    {
    }

    /// <summary>The version of the language store.</summary>
    public class VersionLanguages : BaseVersion<long>
    {
    }
}
