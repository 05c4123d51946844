/*
 * Checks the Core helpers against fixed inputs. The JSON and XML converters must round-trip a
 * Sample through both their generic entry points and the ones that take a Type. GetDescription
 * must fall back from a Description attribute to the member name and then to the number. NameOf
 * must accept only a plain member access. EncryptionHelper must build random strings from a fixed
 * symbol set and give SHA-512 digests as lowercase hex.
 */
using System;
using System.ComponentModel;
using Core.Converters;
using Core.Extensions;
using Core.Helpers;
using Xunit;

namespace Core.Tests;

/// <summary>
/// A payload with both a scalar and an array, filled with Cyrillic text in the tests, so the
/// converters are checked on a collection and on non-ASCII characters.
/// </summary>
public class Sample
{
    public string Name { get; set; }
    public int[] Values { get; set; }
}

/// <summary>
/// Normal carries a Description and Deviation does not, which gives GetDescription one member for
/// each branch.
/// </summary>
public enum Result
{
    [Description("Норма")]
    Normal,
    Deviation
}

public class HelperTests
{
    [Fact]
    public void JsonConverterRoundTripsAndEnforcesMaxDepth()
    {
        var json = JsonConverter.Serialize(new Sample { Name = "Иванов", Values = new[] { 1, 2 } });

        var typed = JsonConverter.Deserialize<Sample>(json);
        var untyped = (Sample)JsonConverter.Deserialize(json, typeof(Sample));

        Assert.Equal("Иванов", typed.Name);
        Assert.Equal(new[] { 1, 2 }, typed.Values);
        Assert.Equal("Иванов", untyped.Name);
        Assert.Equal(new[] { 1, 2 }, untyped.Values);
        // A depth limit of 1 is too shallow for a Sample, whose Values array nests below the root
        // object, so reading must throw instead of returning a partial object.
        Assert.Throws<Newtonsoft.Json.JsonReaderException>(() => JsonConverter.Deserialize<Sample>(json, 1));
    }

    [Fact]
    public void XmlConverterRoundTripsAndRejectsForeignXml()
    {
        var sample = new Sample { Name = "Иванов", Values = new[] { 3 } };

        var typed = XmlConverter<Sample>.ConvertFromXml(XmlConverter<Sample>.ConvertToXml(sample));
        // The generic argument is object here, so only the explicit Type argument tells the
        // converter what shape to write and read.
        var xml = XmlConverter<object>.ConvertToXml(sample, typeof(Sample));
        var untyped = (Sample)XmlConverter<object>.ConvertFromXml(xml, typeof(Sample));

        Assert.Equal("Иванов", typed.Name);
        Assert.Equal(new[] { 3 }, typed.Values);
        Assert.Equal("Иванов", untyped.Name);
        // Well-formed XML with a different root element and text that is not XML at all both come
        // out as InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => XmlConverter<Sample>.ConvertFromXml("<Other />"));
        Assert.Throws<InvalidOperationException>(() => XmlConverter<Sample>.ConvertFromXml("not xml"));
    }

    [Fact]
    public void GetDescriptionFallsBackToMemberName()
    {
        Assert.Equal("Норма", Result.Normal.GetDescription());
        Assert.Equal("Deviation", Result.Deviation.GetDescription());
        // 5 matches no named member, so the fallback ends at the number's own text.
        Assert.Equal("5", ((Result)5).GetDescription());
    }

    [Fact]
    public void NameOfAcceptsOnlyMemberAccess()
    {
        Assert.Equal("Name", NameOf<Sample>.Property(x => x.Name));
        // The body is arithmetic over a member, not a member access itself, so it is refused even
        // though it reads a property.
        Assert.Throws<ArgumentException>(() => NameOf<Sample>.Property(x => x.Name.Length + 1));
    }

    [Fact]
    public void GenerateRandomStringHasLengthAndSymbols()
    {
        // Every character the generator may emit: letters, digits and ASCII punctuation, with the
        // backslash and double quote escaped for C#.
        const string symbols = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789`~!@#$%^&*()-_=+[]{}\\|;:'\",<.>/?";

        var value = EncryptionHelper.GenerateRandomString(200);

        Assert.Equal(200, value.Length);
        // Each character is checked only for membership; how often each symbol appears is not
        // tested.
        Assert.All(value, x => Assert.Contains(x, symbols));
        Assert.Equal("", EncryptionHelper.GenerateRandomString(0));
        // Zero and negative lengths both give an empty string rather than throwing.
        Assert.Equal("", EncryptionHelper.GenerateRandomString(-5));
    }

    [Fact]
    public void EncryptSha512GivesLowercaseHexOfUtf8()
    {
        // The expected digest is 128 hex digits, the 64 bytes of a SHA-512 hash, all in lowercase.
        Assert.Equal(
            "ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f",
            EncryptionHelper.EncryptSha512("abc"));
        // Cyrillic input checks that the text is hashed as its UTF-8 bytes, where each of these
        // letters takes two bytes.
        Assert.Equal(
            "65bade3da419836a9f59ba4e5232f45cecee6eb3f010bb801690234e1680aa949f581c21342dd196910fd93e6f6340270f6d1717313e4cf96674a36a1ac89cfd",
            EncryptionHelper.EncryptSha512("Анализ"));
    }
}
