/*
 * Builds one protobuf message field by field. Every call appends a field (key, then value) to an
 * internal buffer and returns the writer, so messages are written as chains such as
 * new SOLNOTECProtoWriter().integer( 1, 2 ).message( 10, inner ). toArray returns the bytes so far;
 * a nested writer is copied in as a length-delimited field, an empty one included.
 */
namespace SOLNOTEC.Support {
    using System.IO;
    using System.Text;

    // Protobuf wire format - write side (no schema, field numbers only)
    public class SOLNOTECProtoWriter {
        readonly MemoryStream _buffer = new MemoryStream();

        // Varint field - negative values take ten bytes, as protobuf int32 does
        public SOLNOTECProtoWriter integer( int field, int value ) {
            this._key( field, 0 );
            SOLNOTECProto.writeVarint( this._buffer, unchecked( (ulong)(long)value ) );
            return this;
        }

        // UTF-8 text field - null is written as empty text
        public SOLNOTECProtoWriter text( int field, string value ) {
            return this.bytes( field, Encoding.UTF8.GetBytes( value ?? string.Empty ) );
        }

        public SOLNOTECProtoWriter bytes( int field, byte[] value ) {
            value = value ?? new byte[ 0 ];
            this._key( field, 2 );
            SOLNOTECProto.writeVarint( this._buffer, (ulong)value.Length );
            this._buffer.Write( value, 0, value.Length );
            return this;
        }

        // Nested message - an empty (or null) writer still writes the field with length 0
        public SOLNOTECProtoWriter message( int field, SOLNOTECProtoWriter value ) {
            return this.bytes( field, value?.toArray() );
        }

        public byte[] toArray() {
            return this._buffer.ToArray();
        }

        void _key( int field, int wire ) {
            SOLNOTECProto.writeVarint( this._buffer, ( (ulong)(uint)field << 3 ) | (uint)wire );
        }
    }
}
