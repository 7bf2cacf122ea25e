/*
 * Finds and replaces byte sequences in byte arrays; Replace locates the first match with Find and
 * splices the replacement into a new array.
 */
using System;

namespace Ixvanor.D3D9VideoRenderer.Shader
{
    public static class Bytes
    {
        public static int Find(byte[] src, byte[] find)
        {
            var pos = -1;
            var search = 0;
            for (var inp = 0; inp < src.Length; inp++)
            {
                if (src[inp] == find[search])
                {
                    if (search == find.Length - 1)
                    {
                        pos = inp - search;
                        break;
                    }
                    search++;
                }
                else
                {
                    // On a mismatch the scan backs up so that, after the loop adds one, it
                    // restarts one byte past where the partial match began; for src 1,1,2 and find
                    // 1,2 this yields 1.
                    inp -= search;
                    search = 0;
                }
            }
            return pos;
        }

        public static byte[] Replace(byte[] src, byte[] search, byte[] repl)
        {
            var start = Find(src, search);

            // With no match the same array is returned, not a copy.
            if (start < 0) return src;

            var ret = new byte[src.Length - search.Length + repl.Length];

            Buffer.BlockCopy(src, 0, ret, 0, start);
            Buffer.BlockCopy(repl, 0, ret, start, repl.Length);
            Buffer.BlockCopy(src, start + search.Length, ret, start + repl.Length,
                src.Length - (start + search.Length));

            return ret;
        }
    }
}
