/*
 * Checks how filenameCreation builds a name from a date, subject and sender under the scheme held
 * in the static globalVarTelvaren.nameFormat, which each case sets just before the call. The cases
 * show that parts are joined by '_' and that "05/03/2024" is read day first. An empty subject
 * becomes Subject, and characters such as : ? < > | * " \ / are dropped, so "Re: Q1?" gives "Re
 * Q1".
 */
using FenvaZo._0_;
using Xunit;

namespace Telvaren.Tests
{
    public class NamingTests
    {
        [Theory]
        [InlineData(null, "05/03/2024 14:07:09", "Re: Q1?", "Re Q1")]
        [InlineData("Subject + Date(DD - MM - YYYY)", "05/03/2024 14:07:09", "Report", "Report_05-03-2024")]
        [InlineData("From + Subject + Date(YYYY - MM - DD)", "05/03/2024 14:07:09", "Report", "a@b.com_Report_2024-03-05")]
        [InlineData("Date(DD - MM - YYYY) + From + Subject", "05-03-2024 14:07:09", "Report", "05-03-2024_a@b.com_Report")]
        [InlineData("Date(YYYY - MM - DD) + From + Subject", "05/03/2024 14:07:09", "", "2024-03-05_a@b.com_Subject")]
        [InlineData("Date(MM - DD - YYYY) + From + Subject", "05/03/2024 14:07:09", "Report", "03-05-2024_a@b.com_Report")]
        [InlineData("Date(YYYY - MM - DD) + Subject", "05/03/2024 14:07:09", "a<b>|c*\"d\\e/f", "2024-03-05_abcdef")]
        public void SchemesBuildTheNameFromDateSenderAndCleanedSubject(string scheme, string date, string subject, string expected)
        {
            globalVarTelvaren.nameFormat = scheme;
            Assert.Equal(expected, TelvarenConversation.filenameCreation(date, subject, "a@b.com"));
        }
    }
}
