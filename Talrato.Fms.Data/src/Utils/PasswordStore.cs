/*
 * Checks passwords against configurable limits held in private fields. The constructor loads the
 * JITC preset, and SetDefault sets every limit to zero. CheckPasswordStrength applies only the
 * limits above zero and returns false at the first one that fails. In every field, zero means the
 * rule is off.
 */
namespace Talrato.Fms.Data.Utils
{
    public class PasswordStore
    {
        /// <summary>
        /// Longest allowed run of one repeated character. With 2, "aa" passes but "aaa" fails.
        /// </summary>
        private int maxConsecutiveIdenticalChars;
        private int minChars;
        private int maxChars;
        private int minLowercase;
        private int minUppercase;
        private int minNumerical;
        private int minSpecial;

        public PasswordStore()
        {
            SetJitc(); // Default to JITC settings
        }

        public void SetJitc()
        {
            maxConsecutiveIdenticalChars = 2;
            minChars = 15;
            // Zero turns off the upper length limit.
            maxChars = 0;
            minLowercase = 2;
            minUppercase = 2;
            minNumerical = 2;
            minSpecial = 2;
        }

        public void SetDefault()
        {
            maxConsecutiveIdenticalChars = 0;
            minChars = 0;
            maxChars = 0;
            minLowercase = 0;
            minUppercase = 0;
            minNumerical = 0;
            minSpecial = 0;
        }

        public bool CheckPasswordStrength(string password)
        {
            // With any limit above zero, a null password throws here. With all limits at zero,
            // every check is skipped and even null returns true.
            if (minChars > 0 && minChars > password.Length) return false;
            if (maxChars > 0 && password.Length > maxChars) return false;
            if (minLowercase > 0 && CountLower(password) < minLowercase) return false;
            if (minUppercase > 0 && CountUpper(password) < minUppercase) return false;
            if (minNumerical > 0 && CountNumerical(password) < minNumerical) return false;
            if (minSpecial > 0 && CountSpecial(password) < minSpecial) return false;
            if (maxConsecutiveIdenticalChars > 0 && !CheckConsecutive(password, maxConsecutiveIdenticalChars)) return false;
            return true;
        }

        static int CountUpper(string password)
        {
            int count = 0;
            for (int i = 0; i < password.Length; i++)
            {
                if (char.IsUpper(password[i]))
                    count++;
            }
            return count;
        }

        static int CountLower(string password)
        {
            int count = 0;
            for (int i = 0; i < password.Length; i++)
            {
                if (char.IsLower(password[i]))
                    count++;
            }
            return count;
        }

        static int CountNumerical(string password)
        {
            int count = 0;
            for (int i = 0; i < password.Length; i++)
            {
                if (char.IsDigit(password[i]))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts every character that is not upper case, lower case or a digit. Spaces,
        /// punctuation and letters without case, such as many CJK characters, all count as special.
        /// </summary>
        static int CountSpecial(string password)
        {
            int count = 0;
            for (int i = 0; i < password.Length; i++)
            {
                if (!char.IsUpper(password[i]) && !char.IsLower(password[i]) && !char.IsDigit(password[i]))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Compares each start position with the next maxIdentical characters, so a run fails only
        /// when it reaches maxIdentical + 1. Trace with maxIdentical 2 and "xaaa": start 1 sees
        /// 'a', 'a', 'a', countIdentical reaches 3, and the method returns false. A password no
        /// longer than maxIdentical skips the loop and passes.
        /// </summary>
        private static bool CheckConsecutive(string password, int maxIdentical)
        {
            if (maxIdentical > 0 && maxIdentical < password.Length)
            {
                // The loop stops before Length - maxIdentical, so start + maxIdentical, the last
                // index read, stays inside the string.
                for (int start = 0; start < (password.Length - maxIdentical); start++)
                {
                    int countIdentical = 1;
                    for (int index = 0; index < maxIdentical; index++)
                    {
                        if (password[start] != password[start + index + 1])
                            break;
                        else
                            countIdentical++;
                    }
                    if (countIdentical > maxIdentical)
                        return false;
                }
            }

            return true;
        }

    }
}
