using EARfit5.Models;
using LiteDB;

namespace EARfit5.Database
{
    /// <summary>
    /// The language store: translations of the program's texts, a document a text in the
    /// Translations collection, its Id the text and its Value the translation.
    /// </summary>
    public class LanguageDB : DocumentStore, ITranslator
    {
        public static LanguageDB Instance { get; } = new LanguageDB();

        private LanguageDB() : base("Languages")
        {
        }

        public VersionLanguages GetLanguagesVersion()
        {
            return GetVersion<VersionLanguages, long>();
        }

        /// <summary>
        /// The translation the store holds for the text, else the text itself.
        /// </summary>
        public string GetValue(string text)
        {
            ILiteCollection<BsonDocument> translations = Read<BsonDocument>("Translations");
            BsonDocument translation = translations == null ? null : translations.FindById(text);
            return translation == null ? text : translation["Value"].AsString;
        }
    }
}
