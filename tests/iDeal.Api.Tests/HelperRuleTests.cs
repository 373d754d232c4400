/*
 * Tests the date, upload-type and decryption helpers as plain static calls, with no HTTP. The
 * theory rows fix, for each period-type text, which dates ValidateSelectedDate accepts, so the
 * exact period names matter.
 */
using iDeal.Api.Common.Utils;
using iDeal.Api.Models;
using Microsoft.AspNetCore.Http;

namespace iDeal.Api.Tests;

public class HelperRuleTests
{
    /// <summary>
    /// Empty, NA, As An When and Daily accept any date. Weekly accepts Friday 2026-12-11 but not
    /// the day before. Half Monthly wants the 15th. Monthly and Fortnightly + Monthly want the
    /// month's last day, so 2024-02-29 passes but the 28th fails. Quarterly accepts 30 June but not
    /// 31 May. Plain Half Yearly and Yearly follow a year ending in March, while the Calendar Year
    /// forms accept June and December ends. Hourly is not a known period and is refused.
    /// </summary>
    [Theory]
    [InlineData("2026-12-10", "", true)]
    [InlineData("2026-12-10", "NA", true)]
    [InlineData("2026-12-10", "As An When", true)]
    [InlineData("2026-12-10", "Daily", true)]
    [InlineData("2026-12-11", "Weekly", true)]
    [InlineData("2026-12-10", "Weekly", false)]
    [InlineData("2008-02-01", "Fortnightly", true)]
    [InlineData("2025-03-31", "Fortnightly", true)]
    [InlineData("2026-12-25", "Fortnightly", true)]
    [InlineData("2026-12-10", "Fortnightly", false)]
    [InlineData("2026-11-30", "Fortnightly + Monthly", true)]
    [InlineData("2026-11-29", "Fortnightly + Monthly", false)]
    [InlineData("2026-12-15", "Half Monthly", true)]
    [InlineData("2026-12-16", "Half Monthly", false)]
    [InlineData("2024-02-29", "Monthly", true)]
    [InlineData("2024-02-28", "Monthly", false)]
    [InlineData("2026-12-25", "Last Friday Of Month", true)]
    [InlineData("2026-12-18", "Last Friday Of Month", false)]
    [InlineData("2026-06-30", "Quarterly", true)]
    [InlineData("2026-05-31", "Quarterly", false)]
    [InlineData("2026-09-30", "Half Yearly", true)]
    [InlineData("2026-06-30", "Half Yearly", false)]
    [InlineData("2026-06-30", "Half Yearly(Calendar Year)", true)]
    [InlineData("2026-03-31", "Yearly", true)]
    [InlineData("2026-12-31", "Yearly", false)]
    [InlineData("2026-12-31", "Yearly(Calendar Year)", true)]
    [InlineData("2026-12-31", "Hourly", false)]
    public void ValidateSelectedDate_follows_the_period_rules(string date, string periodType, bool expected)
    {
        Assert.Equal(expected, HelperUtils.ValidateSelectedDate(DateTime.Parse(date), periodType));
    }

    [Fact]
    public void Last_friday_and_fortnight_helpers()
    {
        // The last Friday of February 2026 is the 27th, found here from a date early in that
        // month, the 3rd.
        Assert.Equal(new DateTime(2026, 2, 27), HelperUtils.LastOccurrenceOfDay(new DateTime(2026, 2, 3), DayOfWeek.Friday));
        // Friday 2008-01-04 counts as a fortnight date, and the Friday one week later does not.
        Assert.True(HelperUtils.IsFortnightDate(new DateTime(2008, 1, 4)));
        Assert.False(HelperUtils.IsFortnightDate(new DateTime(2008, 1, 11)));
    }

    /// <summary>
    /// Every case is named upload.xlsx, so only the leading bytes decide the result. The first
    /// three signatures are accepted and the fourth is refused. The last case is the first
    /// signature cut short to three bytes, and it is refused too.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x14, 0x00 }, true)]
    [InlineData(new byte[] { 0x50, 0x4B, 0x07, 0x08, 0x00 }, true)]
    [InlineData(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1 }, true)]
    [InlineData(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D }, false)]
    [InlineData(new byte[] { 0x50, 0x4B, 0x03 }, false)]
    public void Excel_files_are_known_by_their_magic_number(byte[] content, bool expected)
    {
        var file = new FormFile(new MemoryStream(content), 0, content.Length, "file", "upload.xlsx");
        Assert.Equal(expected, HelperModel.IsSecureExcelByMagicNumber(file));
    }

    [Fact]
    public void CommonModel_decrypts_a_message_made_with_the_shipped_public_key()
    {
        using var factory = new ApiFactory();
        var configuration = factory.Configuration;
        Assert.Equal("Top secret", CommonModel.DecryptMixedEncryption(configuration, Client.Hybrid(factory.RepositoryPath, "Top secret")));
        // Unlike MixEncryptDecrypt, this helper reports unreadable text with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => CommonModel.DecryptMixedEncryption(configuration, "just text"));
    }
}
