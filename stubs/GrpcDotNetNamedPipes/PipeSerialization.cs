// Replaces the GrpcDotNetNamedPipes library: a stand-in written for this project from its callers.

using Grpc.Core;
using System;
using System.Buffers;

namespace GrpcDotNetNamedPipes
{
    /// <summary>
    /// Runs a marshaller to and from byte arrays through its contextual form, which every marshaller
    /// has (generated protobuf marshallers have only that form).
    /// </summary>
    internal static class PipeSerialization
    {
        public static byte[] Serialize<T>(Marshaller<T> marshaller, T value)
        {
            var context = new ByteSerializationContext();
            marshaller.ContextualSerializer(value, context);
            return context.GetPayload();
        }

        public static T Deserialize<T>(Marshaller<T> marshaller, byte[] payload)
        {
            return marshaller.ContextualDeserializer(new ByteDeserializationContext(payload));
        }

        private class ByteSerializationContext : SerializationContext, IBufferWriter<byte>
        {
            private byte[] _buffer = new byte[256];
            private int _length;
            private byte[] _payload;

            public override void Complete(byte[] payload)
            {
                _payload = payload ?? throw new ArgumentNullException(nameof(payload));
            }

            public override IBufferWriter<byte> GetBufferWriter() => this;

            public override void SetPayloadLength(int payloadLength)
            {
                Reserve(payloadLength);
            }

            public override void Complete()
            {
                _payload = new byte[_length];
                Buffer.BlockCopy(_buffer, 0, _payload, 0, _length);
            }

            public byte[] GetPayload()
            {
                return _payload ?? throw new InvalidOperationException("The marshaller did not complete the payload.");
            }

            public void Advance(int count)
            {
                _length += count;
            }

            public Memory<byte> GetMemory(int sizeHint = 0)
            {
                Reserve(Math.Max(sizeHint, 1));
                return new Memory<byte>(_buffer, _length, _buffer.Length - _length);
            }

            public Span<byte> GetSpan(int sizeHint = 0)
            {
                return GetMemory(sizeHint).Span;
            }

            private void Reserve(int size)
            {
                if (_buffer.Length - _length < size)
                {
                    Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + size));
                }
            }
        }

        private class ByteDeserializationContext : DeserializationContext
        {
            private readonly byte[] _payload;

            public ByteDeserializationContext(byte[] payload)
            {
                _payload = payload;
            }

            public override int PayloadLength => _payload.Length;

            public override byte[] PayloadAsNewBuffer() => (byte[])_payload.Clone();

            public override ReadOnlySequence<byte> PayloadAsReadOnlySequence() => new ReadOnlySequence<byte>(_payload);
        }
    }
}
