/*
 * Reads one protobuf message from its wire bytes. tryParse walks the top-level fields once and
 * keeps the last occurrence of each field number (varint, fixed64, fixed32 or length-delimited);
 * anything malformed makes it return null. Nested messages are parsed only when asked for, and a
 * missing or unparseable one comes back empty, so accessor chains never throw. ToString gives a
 * one-line dump for logs, and writeVarint is the shared varint encoder for the writer and framing.
 */
namespace SOLNOTEC.Support {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    // Protobuf wire format - read side (no schema, field numbers only)
    public class SOLNOTECProto {
        const int cMaxField = ( 1 << 29 ) - 1;  //* largest field number protobuf allows
        const int cDumpDepth = 16;  //* nesting shown by ToString before falling back to hex

        sealed class Field {
            public int wire;  //* 0 varint, 1 fixed64, 2 length-delimited, 5 fixed32
            public ulong value;  //* varint / fixed value
            public byte[] data;  //* length-delimited payload
        }

        readonly SortedDictionary<int, Field> _fields = new SortedDictionary<int, Field>();

        SOLNOTECProto() {
        }

        // Parse a whole message - null when the bytes are not a well-formed protobuf message
        public static SOLNOTECProto tryParse( byte[] data ) {
            if ( data == null ) return null;
            var proto = new SOLNOTECProto();
            int at = 0;
            while ( at < data.Length ) {
                if ( !_varint( data, ref at, out ulong key ) ) return null;
                ulong number = key >> 3;
                if ( number == 0 || number > cMaxField ) return null;
                var field = new Field { wire = (int)( key & 7 ) };
                switch ( field.wire ) {
                    case 0:
                        if ( !_varint( data, ref at, out field.value ) ) return null;
                        break;
                    case 1:
                    case 5:
                        int size = field.wire == 1 ? 8 : 4;
                        if ( data.Length - at < size ) return null;
                        for ( int i = size - 1; i >= 0; i-- ) field.value = ( field.value << 8 ) | data[at + i];  //* little endian
                        at += size;
                        break;
                    case 2:
                        if ( !_varint( data, ref at, out ulong length ) || length > (ulong)( data.Length - at ) ) return null;
                        field.data = new byte[ (int)length ];
                        Buffer.BlockCopy( data, at, field.data, 0, field.data.Length );
                        at += field.data.Length;
                        break;
                    default:
                        return null;  //* groups (3 / 4) and reserved wire types
                }
                proto._fields[(int)number] = field;  //* the last occurrence wins
            }
            return proto;
        }

        public bool has( int field ) {
            return this._fields.ContainsKey( field );
        }

        // Length-delimited field as a message - empty when absent or not a message
        public SOLNOTECProto message( int field ) {
            return ( this._fields.TryGetValue( field, out Field f ) && f.data != null ? tryParse( f.data ) : null ) ?? new SOLNOTECProto();
        }

        // Varint (or fixed) field as an int - 0 when absent
        public int integer( int field ) {
            return this._fields.TryGetValue( field, out Field f ) && f.data == null ? unchecked( (int)f.value ) : 0;
        }

        // Length-delimited field as UTF-8 text - null when absent
        public string text( int field ) {
            return this._fields.TryGetValue( field, out Field f ) && f.data != null ? Encoding.UTF8.GetString( f.data ) : null;
        }

        public bool flag( int field ) {
            return this._fields.TryGetValue( field, out Field f ) && f.data == null && f.value != 0;
        }

        // One-line dump for logs, e.g. {1:2 2:200 10:{1:"x"}}
        public override string ToString() {
            var text = new StringBuilder();
            this._dump( text, 0 );
            return text.ToString();
        }

        public static void writeVarint( Stream stream, ulong value ) {
            while ( value >= 0x80 ) {
                stream.WriteByte( (byte)( value | 0x80 ) );
                value >>= 7;
            }
            stream.WriteByte( (byte)value );
        }

        void _dump( StringBuilder text, int depth ) {
            text.Append( '{' );
            bool first = true;
            foreach ( KeyValuePair<int, Field> pair in this._fields ) {
                if ( !first ) text.Append( ' ' );
                first = false;
                text.Append( pair.Key ).Append( ':' );
                byte[] data = pair.Value.data;
                SOLNOTECProto nested;
                string printable;
                if ( data == null ) text.Append( pair.Value.value );
                else if ( depth < cDumpDepth && ( nested = tryParse( data ) ) != null ) nested._dump( text, depth + 1 );
                else if ( ( printable = _printable( data ) ) != null ) text.Append( '"' ).Append( printable.Replace( "\"", "\\\"" ) ).Append( '"' );
                else text.Append( "0x" ).Append( Convert.ToHexString( data ).ToLowerInvariant() );
            }
            text.Append( '}' );
        }

        static string _printable( byte[] data ) { //* strict UTF-8 without control characters, else null
            try {
                string text = new UTF8Encoding( false, true ).GetString( data );
                foreach ( char c in text ) if ( char.IsControl( c ) ) return null;
                return text;
            } catch ( ArgumentException ) {
                return null;
            }
        }

        static bool _varint( byte[] data, ref int at, out ulong value ) { //* at most ten bytes
            value = 0;
            for ( int shift = 0; shift < 70 && at < data.Length; shift += 7 ) {
                byte b = data[at++];
                value |= (ulong)( b & 0x7F ) << shift;
                if ( ( b & 0x80 ) == 0 ) return true;
            }
            return false;  //* truncated or longer than ten bytes
        }
    }
}
