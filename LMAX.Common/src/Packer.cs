/*
 * Converts arrays of ticks, bars, market-view records and depth-of-market data to byte arrays and
 * back. Ticks and bars are copied as raw struct memory. Market-view records go through their POD
 * raw struct. DOM data uses protobuf-net, and any other type uses BinaryFormatter. The generic
 * Pack and UnPack pick the path from T, so data must be unpacked with the same T it was packed
 * with.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using ProtoBuf;
using IxteTo.DataFeeds;

namespace LMAX.Common
{
    public static class Packer
    {
        /// <summary>
        /// serializes ticks
        /// </summary>
        /// <param name="_ticks">ticks to be packed</param>
        /// <returns>packed streem</returns>
        public static unsafe Byte[] PackUnsafeTick ( params RTTick[] _ticks )
        {
            // Pinning stops the array from moving while its memory is read as bytes; the byte
            // count is element size times array length.
            fixed ( RTTick* p_ticks = _ticks )
            {
                return IxteTo.DataFeeds.Packer._Some2Bytes ( ( Byte* ) p_ticks, sizeof( RTTick ), _ticks.Length );
            }
        }

        public static unsafe byte[] PackUnsafeBar ( params Bar[] _bars )
        {
            fixed ( Bar* p_bars = _bars )
            {
                return IxteTo.DataFeeds.Packer._Some2Bytes ( ( Byte* ) p_bars, sizeof( Bar ), _bars.Length );
            }
        }

        public static unsafe Byte[] PackUnsafeMVD ( params MarketViewData[] _data )
        {
            // Sized for exactly one raw struct per item; the pinned buffer is then filled through
            // a struct pointer.
            Byte[] _res = new Byte[_data.Length * sizeof( MarketViewDataRaw )];
            fixed ( Byte* p_res = _res )
            {
                MarketViewDataRaw* p_mvd = ( MarketViewDataRaw* ) p_res;
                for ( int i = 0; i < _data.Length; i++ )
                {
                    // Only the POD projection is stored; unpacking rebuilds each item with the
                    // MarketViewData constructor that takes the raw struct.
                    p_mvd[i] = _data[i].POD;
                }
            }

            return _res;
        }

        public static unsafe MarketViewData[] UnPackUnsafeMVD ( Byte[] _data )
        {
            // Length must be a whole number of raw structs. If execution continues past the
            // assert, integer division drops the trailing bytes: with 16-byte structs, 40 bytes
            // gives 2 records and loses 8.
            int _size_mvd = _data.Length / sizeof( MarketViewDataRaw );
            Trace.Assert ( _size_mvd* sizeof( MarketViewDataRaw ) == _data.Length );
            MarketViewData[] _res = new MarketViewData[_size_mvd];

            fixed ( Byte* p_data = _data )
            {
                MarketViewDataRaw* p_mvd = ( MarketViewDataRaw* ) p_data;
                for ( int i = 0; i < _size_mvd; i++ )
                {
                    _res[i] = new MarketViewData ( p_mvd[i] );
                }
            }

            return _res;
        }

        /// <summary>
        /// deserializes data
        /// </summary>
        /// <param name="_data">packed data stream</param>
        /// <returns>unpacked ticks</returns>
        public static unsafe RTTick[] UnPackUnsafeTick ( Byte[] _data )
        {
            // Same whole-multiple rule; the bytes are then copied straight into the pinned result
            // array.
            int _size_tick = _data.Length / sizeof( RTTick );
            Trace.Assert ( _size_tick * sizeof( RTTick ) == _data.Length );
            RTTick[] _res = new RTTick[_size_tick];

            fixed ( RTTick* p_res = _res )
            {
                IxteTo.DataFeeds.Packer.memcpy ( _data, ( Byte* ) p_res );
            }

            return _res;
        }

        public static unsafe Bar[] UnPackUnsafeBar ( Byte[] _data )
        {
            int _size_bar = _data.Length / sizeof( Bar );
            Trace.Assert ( _size_bar * sizeof( Bar ) == _data.Length );
            Bar[] _res = new Bar[_size_bar];

            fixed ( Bar* p_res = _res )
            {
                IxteTo.DataFeeds.Packer.memcpy ( _data, ( Byte* ) p_res );
            }

            return _res;
        }


        /// <summary>
        /// performs data packing
        /// </summary>
        /// <typeparam name="T">type of data</typeparam>
        /// <param name="_items">data to pack</param>
        /// <returns>packed data</returns>
        public static Byte[] Pack<T> ( params T[] _items )
        {
            // Only an exact match on these three types takes a raw path; every other T goes
            // through BinaryFormatter, which needs a serializable type.
            if ( typeof ( T ).Equals ( typeof ( RTTick ) ) )
            {
                // The double cast through object lets the T[] be treated as the concrete array
                // type once the check has passed.
                return PackUnsafeTick ( ( RTTick[] ) ( object ) _items );
            }
            if ( typeof ( T ).Equals ( typeof ( Bar ) ) )
            {
                return PackUnsafeBar ( ( Bar[] ) ( object ) _items );
            }
            if ( typeof ( T ).Equals ( typeof ( MarketViewData ) ) )
            {
                return PackUnsafeMVD ( ( MarketViewData[] ) ( object ) _items );
            }

            using ( MemoryStream _stream = new MemoryStream () )
            {
                // The whole array is serialised as one object graph, and UnPack casts the result
                // back to T[].
                new BinaryFormatter ().Serialize ( _stream, _items );

                return _stream.ToArray ();
            }
        }

        /// <summary>
        /// performs data unpacking
        /// </summary>
        /// <typeparam name="T">type of data</typeparam>
        /// <param name="_data">packed data</param>
        /// <returns>unpacked data</returns>
        public static T[] UnPack<T> ( Byte[] _data )
        {
            if ( _data == null )
            {
                // A null input gives an empty array instead of throwing.
                return new T[0];
            }

            if ( typeof ( T ).Equals ( typeof ( RTTick ) ) )
            {
                return ( T[] ) ( object ) UnPackUnsafeTick ( _data );
            }
            if ( typeof ( T ).Equals ( typeof ( Bar ) ) )
            {
                return ( T[] ) ( object ) UnPackUnsafeBar ( _data );
            }
            if ( typeof ( T ).Equals ( typeof ( MarketViewData ) ) )
            {
                return ( T[] ) ( object ) UnPackUnsafeMVD ( _data );
            }

            using ( MemoryStream _stream = new MemoryStream ( _data ) )
            {
                return ( T[] ) new BinaryFormatter ().Deserialize ( _stream );
            }
        }

        public static Byte[] PackDOM ( params DOMData[] _items )
        {
            using ( MemoryStream _stream = new MemoryStream () )
            {
                // Uses protobuf-net rather than BinaryFormatter, so only UnPackDOM can read this
                // output.
                Serializer.Serialize ( _stream, _items );
                return _stream.ToArray ();
            }
        }

        public static DOMData[] UnPackDOM ( Byte[] _data )
        {
            using ( MemoryStream _stream = new MemoryStream ( _data ) )
            {
                return Serializer.Deserialize<DOMData[]> ( _stream );
            }
        }
    }
}
