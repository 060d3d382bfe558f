/*
 * Overlays four numeric fields at offset 0, so writing one field and reading another reinterprets
 * the same bits, for example the bits of an Int32 read as a Single.
 */
using System;
using System.Runtime.InteropServices;

namespace GURU.Core.IO
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct BitsUnion
    {
        [FieldOffset(0)]
        public Int32 Int32;

        [FieldOffset(0)]
        public Single Single;

        /// <summary>
        /// Int64 and Double span all eight bytes, while Int32 and Single cover only the first four.
        /// </summary>
        [FieldOffset(0)]
        public Int64 Int64;

        [FieldOffset(0)]
        public Double Double;
    }
}
