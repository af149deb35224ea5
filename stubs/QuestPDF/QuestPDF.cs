// Stand-in for QuestPDF (the package is not served here). It holds only the licence setting that
// Program.cs makes at start-up; nothing reads it, and the program's PDFs come from PDFsharp.
namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }
}
