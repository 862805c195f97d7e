using System.Text;

namespace Soldevel.BackEnd.Infrastructures.Libs;

public static class RandomFunc
{
    /// <summary>
    /// Mã ngẫu nhiên gồm chữ in hoa A-Z và chữ số 0-9.
    /// </summary>
    public static string RandomCode(int size)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        // Each position draws independently from the 36 characters, so a code can repeat
        // characters. Size 0 gives an empty string, and a negative size throws from
        // Enumerable.Repeat.
        return new string(Enumerable.Repeat(chars, size)
            .Select(s => s[Random.Shared.Next(s.Length)]).ToArray());
    }

    public static int RandomNumber(int min, int max)
    {
        // max is exclusive: RandomNumber(1, 10) returns 1 to 9. max must not be less than min.
        return Random.Shared.Next(min, max);
    }

    /// <summary>
    /// Tạo mã số từ số kế tiếp (begin + 1): đoạn đầu (mặc định "1009") + số kế tiếp đệm đủ 10 chữ số,
    /// trong đó chữ số thứ tư được thay bằng số kiểm tính theo GenerateLuhn.
    /// </summary>
    public static string InitializationCode(long begin, string firstSegment = "1009")
    {
        // The code is built from the next number, so passing the last used value gives a new code.
        begin++;
        string dauMa = "1009";
        if (!string.IsNullOrWhiteSpace(firstSegment))
        {
            dauMa = firstSegment;
        }

        // The check digit is computed over the unpadded number, before zero-padding. GenerateLuhn
        // returns a single digit 0-9, so the empty and longer-than-one branches below are only
        // defensive.
        string kiemTra = GenerateLuhn(begin.ToString());
        if (string.IsNullOrWhiteSpace(kiemTra))
        {
            kiemTra = "0";
        }
        if (kiemTra.Length > 1)
        {
            kiemTra = kiemTra.Substring(0, 1);
        }

        string ma = "0000000000";
        // Left-pads to 10 digits. A number with more than 10 digits makes the length negative, and
        // Substring throws.
        ma = ma.Substring(0, 10 - begin.ToString().Length) + begin.ToString();
        // The fourth padded digit is overwritten by the check digit. Example: begin 41 becomes 42,
        // padded to "0000000042", check digit 2, result "1009" + "000" + "2" + "000042" =
        // "10090002000042".
        return dauMa + ma.Substring(0, 3) + kiemTra + ma.Substring(4);
    }

    /// <summary>
    /// Tính số kiểm (mod-10, duyệt các chữ số từ phải sang) cho chuỗi số.
    /// </summary>
    public static string GenerateLuhn(string num)
    {
        // Index 0 is the rightmost digit. Digits at even positions from the right take the first
        // branch.
        var intArray = StringToReversedIntArray(num);
        var sum = 0;
        for (var k = 0; k < intArray.Length; k++)
        {
            if (k % 2 == 0)
            {
                sum += 2 * intArray[k] >= 10 ? ((2 * intArray[k]) - 9) : 2 * intArray[k];
            }
            else
            {
                sum += intArray[k];
            }
        }

        // Turns the sum into the digit that brings it to a multiple of 10. For sum 6 this gives 4,
        // and for sum 10 it gives 0, not 10.
        return ((10 - sum % 10) % 10).ToString();
    }

    /// <summary>
    /// Chuyển chuỗi số thành mảng chữ số theo thứ tự ngược (chữ số cuối đứng đầu).
    /// </summary>
    public static int[] StringToReversedIntArray(string num)
    {
        // Each character is read as an ASCII code minus '0'. Only the digits 0-9 map to the values
        // 0-9.
        var bytes = Encoding.ASCII.GetBytes(num);
        var result = new int[bytes.Length];
        for (var k = 0; k < bytes.Length; k++)
        {
            result[k] = bytes[bytes.Length - 1 - k] - '0';
        }

        return result;
    }

    // Hàm kiểm tra tính hợp lệ của Mã vạch
    public static bool ValidateLuhn(string num)
    {
        var intArray = StringToReversedIntArray(num);
        var sum = 0;
        for (var k = 0; k < intArray.Length; k++)
        {
            // Positions here are the reverse of GenerateLuhn's, because the check digit itself
            // sits at index 0.
            if (k % 2 != 0)
            {
                sum += 2 * intArray[k] >= 10 ? ((2 * intArray[k]) - 9) : 2 * intArray[k];
            }
            else
            {
                sum += intArray[k];
            }
        }

        if (sum % 10 == 0) return true;
        return false;

    }
}
