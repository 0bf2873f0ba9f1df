using System.Text;

namespace Resources;

/// <summary>
/// Holds UTF-8 strings packed back to back in one byte array, which is masked at rest and unmasked
/// once by the static constructor. Each numbered accessor owns a fixed slot, byte offset and byte
/// length. On its first call it decodes that slice through Decode and stores the result in
/// CachedStrings, and later calls return the stored string. The slices are contiguous, so each
/// offset is the previous offset plus its length: slot 1 starts at 7 with length 18 and ends where
/// slot 2 begins, at 25. IntegrityVerifier reads slot 41 as a Base64 key and slots 42 and 43 as
/// message box text.
/// </summary>
internal class StringTable {
    /// <summary>
    /// Starts masked and is rewritten in place by the static constructor, so every accessor sees
    /// unmasked bytes. The field is writable from anywhere in the assembly, and changing it does
    /// not alter strings that are already cached.
    /// </summary>
    internal static byte[] EncodedBytes;
    /// <summary>
    /// Holds one slot per accessor, 69 in all for indices 0 through 68, and a null slot means the
    /// string is not decoded yet. An index outside 0..68 would throw IndexOutOfRangeException in
    /// the accessor before Decode is reached.
    /// </summary>
    internal static string[] CachedStrings;

    /// <summary>
    /// Decodes length bytes starting at offset, caches the result at index and returns it. Offset
    /// plus length must stay inside EncodedBytes, or GetString throws ArgumentOutOfRangeException.
    /// </summary>
    private static string Decode(int index, int offset, int length) {
        // Length counts bytes, not characters, so a slice that holds multi-byte sequences yields a
        // shorter string. Invalid sequences become U+FFFD replacement characters instead of
        // throwing.
        string value = Encoding.UTF8.GetString(EncodedBytes, offset, length);
        // Storing the value before returning it lets the ?? in each accessor skip decoding on
        // later calls. Two threads reaching an empty slot at once may both decode and both store;
        // each gets an equal string, and the slot keeps whichever write lands last.
        CachedStrings[index] = value;
        return value;
    }

    public static string CachedString00() {
        // Every accessor follows this pattern: the ?? returns the cached string when one is
        // present, and otherwise calls Decode with the slot's fixed index, offset and length. Here
        // slot 0 covers bytes 0 through 6.
        return CachedStrings[0] ?? Decode(0, 0, 7);
    }
    public static string CachedString01() {
        return CachedStrings[1] ?? Decode(1, 7, 18);
    }
    public static string CachedString02() {
        return CachedStrings[2] ?? Decode(2, 25, 12);
    }
    public static string CachedString03() {
        return CachedStrings[3] ?? Decode(3, 37, 4);
    }
    public static string CachedString04() {
        return CachedStrings[4] ?? Decode(4, 41, 11);
    }
    public static string CachedString05() {
        return CachedStrings[5] ?? Decode(5, 52, 16);
    }
    public static string CachedString06() {
        return CachedStrings[6] ?? Decode(6, 68, 5);
    }
    public static string CachedString07() {
        // A length of 1 is a single byte, which decodes to one character only when that byte is
        // below 0x80.
        return CachedStrings[7] ?? Decode(7, 73, 1);
    }
    public static string CachedString08() {
        return CachedStrings[8] ?? Decode(8, 74, 59);
    }
    public static string CachedString09() {
        return CachedStrings[9] ?? Decode(9, 133, 4);
    }
    public static string CachedString10() {
        return CachedStrings[10] ?? Decode(10, 137, 51);
    }
    public static string CachedString11() {
        return CachedStrings[11] ?? Decode(11, 188, 67);
    }
    public static string CachedString12() {
        return CachedStrings[12] ?? Decode(12, 255, 27);
    }
    public static string CachedString13() {
        return CachedStrings[13] ?? Decode(13, 282, 10);
    }
    public static string CachedString14() {
        return CachedStrings[14] ?? Decode(14, 292, 39);
    }
    public static string CachedString15() {
        return CachedStrings[15] ?? Decode(15, 331, 21);
    }
    public static string CachedString16() {
        return CachedStrings[16] ?? Decode(16, 352, 13);
    }
    public static string CachedString17() {
        return CachedStrings[17] ?? Decode(17, 365, 10);
    }
    public static string CachedString18() {
        return CachedStrings[18] ?? Decode(18, 375, 4);
    }
    public static string CachedString19() {
        return CachedStrings[19] ?? Decode(19, 379, 48);
    }
    public static string CachedString20() {
        return CachedStrings[20] ?? Decode(20, 427, 78);
    }
    public static string CachedString21() {
        return CachedStrings[21] ?? Decode(21, 505, 25);
    }
    public static string CachedString22() {
        return CachedStrings[22] ?? Decode(22, 530, 3);
    }
    public static string CachedString23() {
        return CachedStrings[23] ?? Decode(23, 533, 3);
    }
    public static string CachedString24() {
        return CachedStrings[24] ?? Decode(24, 536, 4);
    }
    public static string CachedString25() {
        return CachedStrings[25] ?? Decode(25, 540, 3);
    }
    public static string CachedString26() {
        return CachedStrings[26] ?? Decode(26, 543, 9);
    }
    public static string CachedString27() {
        return CachedStrings[27] ?? Decode(27, 552, 7);
    }
    public static string CachedString28() {
        return CachedStrings[28] ?? Decode(28, 559, 6);
    }
    public static string CachedString29() {
        return CachedStrings[29] ?? Decode(29, 565, 7);
    }
    public static string CachedString30() {
        return CachedStrings[30] ?? Decode(30, 572, 34);
    }
    public static string CachedString31() {
        return CachedStrings[31] ?? Decode(31, 606, 7);
    }
    public static string CachedString32() {
        return CachedStrings[32] ?? Decode(32, 613, 13);
    }
    public static string CachedString33() {
        return CachedStrings[33] ?? Decode(33, 626, 2);
    }
    public static string CachedString34() {
        return CachedStrings[34] ?? Decode(34, 628, 10);
    }
    public static string CachedString35() {
        return CachedStrings[35] ?? Decode(35, 638, 24);
    }
    public static string CachedString36() {
        return CachedStrings[36] ?? Decode(36, 662, 11);
    }
    public static string CachedString37() {
        return CachedStrings[37] ?? Decode(37, 673, 15);
    }
    public static string CachedString38() {
        return CachedStrings[38] ?? Decode(38, 688, 27);
    }
    public static string CachedString39() {
        return CachedStrings[39] ?? Decode(39, 715, 23);
    }
    public static string CachedString40() {
        return CachedStrings[40] ?? Decode(40, 738, 20);
    }
    public static string CachedString41() {
        // IntegrityVerifier passes this through Convert.FromBase64String and imports it as a
        // SubjectPublicKeyInfo. If all 124 bytes are ASCII they form 124 Base64 characters, which
        // give at most 93 bytes, or fewer when there is = padding.
        return CachedStrings[41] ?? Decode(41, 758, 124);
    }
    public static string CachedString42() {
        // Slots 42 and 43 give the text and caption of the message box that IntegrityVerifier
        // shows before it exits with code 13.
        return CachedStrings[42] ?? Decode(42, 882, 69);
    }
    public static string CachedString43() {
        return CachedStrings[43] ?? Decode(43, 951, 9);
    }
    public static string CachedString44() {
        return CachedStrings[44] ?? Decode(44, 960, 6);
    }
    public static string CachedString45() {
        return CachedStrings[45] ?? Decode(45, 966, 3);
    }
    public static string CachedString46() {
        return CachedStrings[46] ?? Decode(46, 969, 10);
    }
    public static string CachedString47() {
        return CachedStrings[47] ?? Decode(47, 979, 14);
    }
    public static string CachedString48() {
        return CachedStrings[48] ?? Decode(48, 993, 12);
    }
    public static string CachedString49() {
        return CachedStrings[49] ?? Decode(49, 1005, 1);
    }
    public static string CachedString50() {
        // Length 0 makes Decode return an empty string, which is not null, so it is cached like
        // any other string. Because this slot spans no bytes, slot 51 starts at the same offset,
        // 1006.
        return CachedStrings[50] ?? Decode(50, 1006, 0);
    }
    public static string CachedString51() {
        // Shares offset 1006 with slot 50, which reads no bytes.
        return CachedStrings[51] ?? Decode(51, 1006, 1);
    }
    public static string CachedString52() {
        return CachedStrings[52] ?? Decode(52, 1007, 39);
    }
    public static string CachedString53() {
        return CachedStrings[53] ?? Decode(53, 1046, 8);
    }
    public static string CachedString54() {
        return CachedStrings[54] ?? Decode(54, 1054, 52);
    }
    public static string CachedString55() {
        return CachedStrings[55] ?? Decode(55, 1106, 5);
    }
    public static string CachedString56() {
        return CachedStrings[56] ?? Decode(56, 1111, 5);
    }
    public static string CachedString57() {
        return CachedStrings[57] ?? Decode(57, 1116, 2);
    }
    public static string CachedString58() {
        return CachedStrings[58] ?? Decode(58, 1118, 8);
    }
    public static string CachedString59() {
        return CachedStrings[59] ?? Decode(59, 1126, 1);
    }
    public static string CachedString60() {
        return CachedStrings[60] ?? Decode(60, 1127, 41);
    }
    public static string CachedString61() {
        return CachedStrings[61] ?? Decode(61, 1168, 7);
    }
    public static string CachedString62() {
        return CachedStrings[62] ?? Decode(62, 1175, 39);
    }
    public static string CachedString63() {
        return CachedStrings[63] ?? Decode(63, 1214, 3);
    }
    public static string CachedString64() {
        return CachedStrings[64] ?? Decode(64, 1217, 38);
    }
    public static string CachedString65() {
        return CachedStrings[65] ?? Decode(65, 1255, 18);
    }
    public static string CachedString66() {
        return CachedStrings[66] ?? Decode(66, 1273, 14);
    }
    public static string CachedString67() {
        return CachedStrings[67] ?? Decode(67, 1287, 4);
    }
    public static string CachedString68() {
        // This is the last slot: 1291 plus 78 is 1369, so the highest byte any accessor reads is
        // at index 1368.
        return CachedStrings[68] ?? Decode(68, 1291, 78);
    }

    /// <summary>
    /// Runs once, before the first access to any static member of StringTable, so the array is
    /// unmasked before any accessor or Decode can read it. IntegrityVerifier's module initializer
    /// calls accessors, so this constructor runs no later than that initializer.
    /// </summary>
    static StringTable() {
        // Sized to match the 69 accessors; every slot starts null, so each accessor decodes on its
        // first call.
        CachedStrings = new string[69];
        // The values here are in masked form. Slot offsets and lengths refer to positions in this
        // array, and the loop below keeps those positions because it rewrites each byte in place.
        EncodedBytes = new byte[] { 232, 194, 201, 199, 193, 196, 212, 193, 203, 192, 197, 207, 213, 194, 137, 157, 130, 131, 128, 151, 218, 207, 221, 205, 219, 192, 223, 215, 194, 192, 213, 199, 239, 200, 231, 237, 235, 183, 180, 181, 186, 224, 232, 228, 229, 236, 235, 240, 238, 206, 234, 245, 238, 254, 229, 179, 230, 225, 241, 245, 243, 165, 166, 167, 196, 136, 135, 132, 193, 159, 141, 148, 205, 167, 4, 90, 126, 1, 72, 91, 31, 66, 75, 28, 113, 79, 20, 66, 102, 22, 107, 111, 18, 77, 114, 19, 93, 107, 46, 92, 70, 40, 86, 73, 39, 123, 65, 36, 104, 78, 228, 6, 77, 251, 151, 146, 134, 255, 56, 102, 74, 53, 124, 111, 63, 68, 106, 51, 164, 142, 203, 169, 172, 19, 78, 95, 28, 197, 174, 169, 192, 186, 167, 204, 144, 183, 208, 150, 191, 218, 152, 140, 218, 135, 149, 222, 138, 187, 220, 154, 189, 237, 168, 177, 235, 160, 181, 228, 128, 173, 231, 175, 183, 226, 150, 137, 252, 149, 144, 255, 131, 156, 251, 189, 147, 240, 144, 147, 254, 184, 177, 243, 228, 227, 142, 244, 237, 139, 212, 224, 139, 227, 226, 134, 242, 207, 128, 223, 244, 158, 192, 248, 155, 209, 245, 153, 202, 253, 80, 62, 61, 47, 84, 146, 241, 195, 175, 226, 225, 160, 240, 197, 170, 254, 239, 165, 253, 241, 163, 249, 204, 190, 215, 238, 126, 103, 100, 101, 106, 188, 236, 216, 181, 215, 214, 189, 5, 14, 78, 39, 38, 73, 49, 46, 71, 30, 51, 68, 47, 42, 64, 29, 55, 94, 55, 22, 89, 43, 20, 94, 50, 49, 201, 200, 207, 206, 153, 248, 199, 166, 236, 237, 104, 19, 1, 104, 8, 34, 101, 24, 46, 111, 59, 17, 127, 0, 6, 126, 4, 27, 122, 19, 26, 117, 13, 18, 112, 0, 49, 115, 118, 116, 14, 126, 78, 9, 121, 101, 1, 99, 98, 7, 104, 111, 2, 120, 121, 30, 72, 99, 24, 99, 86, 26, 102, 108, 22, 100, 126, 20, 116, 119, 44, 69, 64, 47, 83, 76, 41, 122, 112, 39, 122, 79, 230, 231, 33, 77, 106, 61, 68, 70, 61, 95, 94, 188, 161, 183, 182, 55, 88, 95, 50, 72, 169, 206, 152, 179, 200, 179, 134, 202, 153, 178, 197, 143, 188, 200, 152, 169, 210, 148, 143, 222, 188, 134, 223, 189, 190, 212, 139, 160, 211, 153, 174, 211, 150, 167, 238, 149, 180, 236, 140, 128, 225, 131, 130, 231, 136, 143, 226, 152, 153, 254, 175, 171, 249, 164, 141, 248, 188, 137, 245, 148, 160, 243, 175, 131, 130, 197, 214, 140, 202, 232, 131, 209, 238, 139, 207, 214, 131, 251, 204, 128, 244, 228, 144, 215, 192, 154, 216, 250, 155, 217, 252, 153, 217, 246, 146, 253, 220, 163, 201, 221, 169, 252, 247, 170, 236, 226, 167, 209, 192, 162, 213, 221, 178, 252, 251, 190, 229, 206, 191, 221, 208, 181, 222, 217, 176, 202, 215, 179, 34, 59, 77, 35, 49, 64, 16, 33, 68, 63, 41, 71, 51, 47, 76, 34, 9, 155, 91, 57, 60, 201, 204, 211, 198, 210, 192, 156, 194, 194, 218, 194, 227, 249, 237, 238, 251, 238, 254, 233, 244, 234, 242, 245, 243, 230, 232, 243, 247, 236, 249, 235, 251, 247, 229, 237, 247, 225, 189, 231, 254, 227, 224, 229, 153, 209, 199, 198, 155, 156, 137, 159, 204, 151, 146, 128, 130, 130, 214, 215, 200, 213, 155, 150, 147, 208, 142, 152, 149, 154, 131, 133, 147, 133, 145, 155, 171, 169, 164, 172, 170, 163, 173, 185, 167, 176, 180, 151, 163, 181, 183, 172, 181, 181, 234, 233, 167, 166, 165, 164, 252, 158, 157, 255, 178, 179, 50, 78, 158, 205, 190, 153, 201, 166, 164, 203, 190, 143, 197, 174, 145, 193, 179, 133, 220, 174, 176, 218, 190, 189, 88, 82, 69, 93, 92, 94, 87, 83, 97, 71, 102, 111, 100, 39, 122, 125, 109, 105, 103, 49, 50, 51, 40, 100, 107, 104, 252, 128, 172, 255, 136, 175, 248, 165, 153, 251, 173, 172, 243, 139, 164, 240, 247, 235, 142, 254, 206, 137, 249, 229, 129, 227, 226, 61, 39, 72, 6, 12, 27, 21, 23, 18, 6, 80, 30, 20, 19, 29, 31, 26, 14, 90, 12, 67, 126, 102, 101, 18, 126, 98, 117, 44, 111, 37, 29, 58, 119, 117, 57, 25, 116, 62, 32, 60, 2, 37, 17, 27, 57, 36, 21, 38, 15, 31, 31, 58, 240, 226, 210, 195, 158, 236, 237, 252, 251, 234, 235, 206, 252, 238, 222, 207, 138, 255, 249, 232, 221, 251, 237, 218, 243, 246, 222, 223, 211, 231, 242, 130, 251, 255, 228, 190, 234, 251, 200, 224, 181, 179, 218, 180, 206, 182, 207, 195, 224, 254, 210, 205, 249, 253, 200, 219, 215, 202, 252, 160, 189, 228, 248, 231, 158, 170, 218, 216, 141, 174, 218, 164, 146, 186, 134, 144, 167, 148, 180, 214, 171, 141, 186, 177, 177, 205, 207, 140, 180, 195, 138, 137, 149, 177, 161, 190, 162, 170, 128, 173, 164, 135, 133, 151, 166, 180, 178, 142, 146, 242, 176, 162, 231, 230, 61, 119, 87, 55, 127, 88, 52, 69, 87, 53, 109, 97, 50, 117, 139, 194, 130, 165, 203, 139, 157, 197, 150, 134, 207, 157, 170, 207, 139, 146, 222, 128, 182, 25, 92, 75, 95, 80, 70, 7, 30, 69, 68, 86, 80, 80, 56, 57, 58, 39, 109, 96, 97, 45, 235, 132, 141, 231, 144, 183, 224, 189, 145, 243, 165, 164, 253, 159, 158, 244, 179, 169, 246, 161, 162, 254, 165, 169, 56, 14, 27, 28, 2, 27, 76, 22, 66, 46, 5, 18, 21, 6, 3, 0, 90, 70, 88, 85, 94, 58, 4, 13, 27, 1, 21, 2, 57, 25, 84, 72, 106, 103, 104, 10, 47, 33, 14, 36, 44, 39, 96, 124, 102, 125, 100, 45, 46, 47, 40, 42, 100, 112, 115, 42, 51, 39, 53, 35, 48, 56, 38, 48, 210, 133, 203, 198, 195, 128, 201, 204, 141, 212, 208, 150, 139, 213, 193, 203, 223, 204, 150, 201, 214, 207, 204, 200, 192, 208, 216, 208, 197, 210, 82, 41, 32, 109, 43, 9, 104, 58, 7, 104, 10, 51, 101, 54, 52, 111, 59, 27, 124, 21, 61, 126, 4, 27, 120, 38, 55, 118, 52, 59, 113, 42, 5, 115, 98, 125, 200, 190, 135, 194, 170, 132, 194, 4, 93, 112, 3, 106, 69, 6, 122, 121, 138, 156, 144, 154, 139, 152, 159, 146, 153, 157, 159, 147, 142, 145, 191, 187, 172, 168, 186, 170, 149, 165, 182, 183, 176, 178, 252, 232, 235, 164, 175, 175, 176, 247, 169, 190, 168, 184, 160, 181, 191, 163, 179, 175, 250, 182, 69, 70, 7, 76, 79, 0, 95, 72, 67, 81, 67, 73, 8, 87, 76, 85, 87, 94, 75, 74, 95, 88, 89, 217, 137, 171, 214, 157, 136, 223, 155, 130, 236, 186, 138, 236, 170, 190, 228, 185, 167, 236, 188, 141, 238, 168, 179, 226, 178, 150, 253, 137, 144, 246, 155, 144, 250, 188, 133, 242, 150, 149, 121, 116, 9, 3, 28, 29, 30, 28, 86, 66, 77, 2, 21, 21, 14, 73, 19, 4, 14, 30, 10, 31, 17, 13, 25, 5, 92, 16, 31, 28, 89, 18, 21, 90, 39, 42, 43, 103, 62, 39, 60, 15, 43, 34, 46, 46, 45, 63, 22, 32, 54, 62, 57, 42, 59, 27, 61, 41, 55, 17, 57, 48, 56, 56, 63, 45, 250, 217, 205, 223, 199, 202, 219, 217, 208, 214, 197, 201, 210, 211, 212, 214, 128, 148, 151, 216, 203, 203, 212, 147, 197, 210, 196, 212, 196, 209, 219, 199, 239, 243, 166, 234, 225, 226, 163, 232, 227, 172, 243, 238, 224, 243, 243, 228, 232, 254, 181, 253, 251, 243, 245, 235, 247, 225, 233, 191, 230, 255, 228, 170, 153, 132, 142, 157, 153, 142, 158, 136, 223, 219, 216, 217, 222, 193, 143, 140, 148, 159, 197, 140, 142, 155, 157, 137, 151 };
        // The mask depends only on the index, so the order of the walk does not matter. The loop
        // must run exactly once, though, because applying the same XOR a second time would restore
        // the masked values.
        for (int index = 0; index < EncodedBytes.Length; index++) {
            // The byte cast keeps only the low 8 bits, so the index affects the mask only as index
            // mod 256. For example, at index 300 (0x12C) the mask is 0x2C ^ 170, the same as at
            // index 44.
            EncodedBytes[index] = (byte)(EncodedBytes[index] ^ index ^ 170);
        }
    }
}
