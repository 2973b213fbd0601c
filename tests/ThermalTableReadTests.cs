/*
 * Feeds ThermalSpectrumTable.Read zero-filled streams around the exact payload length: one byte
 * short hits end of stream, one over is rejected as trailing, and exact length fails the checksum.
 */
using System.IO;
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class ThermalTableReadTests
{
	private const int PayloadLength = 32_904;

	[Fact]
	public void ShortPayload_IsRejected() =>
		Assert.Throws<EndOfStreamException>(() => ThermalSpectrumTable.Read(new MemoryStream(new byte[PayloadLength - 1])));

	[Theory]
	[InlineData(PayloadLength + 1, "trailing")]
	[InlineData(PayloadLength, "checksum")]
	public void BadPayload_IsRejected(int length, string reason)
	{
		var e = Assert.Throws<InvalidDataException>(() => ThermalSpectrumTable.Read(new MemoryStream(new byte[length])));
		Assert.Contains(reason, e.Message);
	}
}
