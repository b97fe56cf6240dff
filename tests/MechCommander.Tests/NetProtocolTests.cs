using Xunit;

public class NetProtocolTests
{
	[Fact]
	public void MessageReadsBackAsWritten()
	{
		byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.SoccerEvent)
			.U8(200).U16(40000).U32(3000000000u).U64(0x0102030405060708ul).F32(-1.5f).Str("Jade Falcon").ToArray();
		// Read from within a larger buffer, as a received frame is.
		byte[] frame = new byte[message.Length + 3];
		message.CopyTo(frame, 3);
		NetProtocol.Reader r = new NetProtocol.Reader(frame, 3, message.Length);
		Assert.Equal(NetProtocol.PeerMsg.SoccerEvent, (NetProtocol.PeerMsg)r.U8());
		Assert.Equal(200, r.U8());
		Assert.Equal(40000, r.U16());
		Assert.Equal(3000000000u, r.U32());
		Assert.Equal(0x0102030405060708ul, r.U64());
		Assert.Equal(-1.5f, r.F32());
		Assert.Equal("Jade Falcon", r.Str());
		Assert.True(r.Ok);
		// Nothing is left: a further read fails.
		Assert.Equal(0, r.U8());
		Assert.False(r.Ok);
	}
}
