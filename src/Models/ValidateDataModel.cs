/*
 * Checks one string against one rule chosen by a numeric code, returning false when the string
 * breaks the rule and true otherwise. Codes outside 1 to 15 match no case and return true, and
 * iLength is read only by codes 4 and 6.
 */
using System.Text.RegularExpressions;

namespace iDeal.Api.Models
{
    public static class ValidateDataModel
    {
        /// <summary>
        /// Only codes 1 and 13 handle a null sValue; the other codes pass it to Regex.IsMatch or
        /// read its Length, which throws.
        /// </summary>
        public static bool Validate(string sValue, int iValidType, int iLength)
        {
            switch (iValidType)
            {
                case 1:  //'NullEmptyValidator
                    // Rejects null, empty and whitespace-only text, and a lone zero even with
                    // surrounding spaces, such as " 0 ".
                    if (string.IsNullOrWhiteSpace(sValue) || sValue.Trim() == "0")
                        return false;
                    break;
                case 2:  //'NullCharValidator
                    // Fails if any character is not a letter, digit or space, so an empty string
                    // passes here, while the anchored "+" patterns below reject it.
                    if (Regex.IsMatch(sValue, "[^a-zA-Z0-9 ]"))
                        return false;
                    break;
                case 3:  //'BigOnlyValidator
                    if (!Regex.IsMatch(sValue, "^[A-Za-z]+$"))
                        return false;
                    break;
                case 4: // ' SizeRangeValidator
                    // Maximum length: with iLength 10, an 11-character value fails.
                    if (sValue.Length > iLength)
                        return false;
                    break;
                case 5: //' EmailValidator
                    if (!Regex.IsMatch(sValue, "^[a-z0-9_\\+-]+(\\.[a-z0-9_\\+-]+)*@[a-z0-9-]+(\\.[a-z0-9-]+)*\\.([a-z]{2,})$", RegexOptions.IgnoreCase))
                        return false;
                    break;
                case 6: //' MinLengthValidator
                    // Minimum length: with iLength 8, a 7-character value fails.
                    if (sValue.Length < iLength)
                        return false;
                    break;
                case 7: //' NumericOnlyValidator
                    if (!Regex.IsMatch(sValue, @"^\d+$"))
                        return false;
                    break;
                case 8: //' BigSmallOnlyValidator
                    if (!Regex.IsMatch(sValue, "^[A-Za-z ]+$"))
                        return false;
                    break;
                case 9: //' PasswordValidator
                    // Needs 8 to 15 characters, each a letter, a digit or one of the listed
                    // symbols, with at least one lowercase letter, one uppercase letter, one digit
                    // and one symbol. "Abcdef1!" passes, and "abcdef1!" fails because it has no
                    // uppercase letter.
                    if (!Regex.IsMatch(sValue, "^(?=.*[a-z])(?=.*[A-Z])(?=.*\\d)(?=.*[$@$!%*#?&^])[A-Za-z\\d$@$!%*#?&^]{8,15}$"))
                        return false;
                    break;
                case 10: // 'AlphaNumericSpaceHyphenValidator
                    if (!Regex.IsMatch(sValue, "^[A-Za-z0-9._\\- ]+$"))
                        return false;
                    break;
                case 11: // 'AlphaNumericSpaceValidator - RRN 
                    if (!Regex.IsMatch(sValue, "^[A-Za-z0-9 ]+$"))
                        return false;
                    break;
                case 12: //'NullDotValidator
                    // Accepts digits and dots in any order, so "1.2.3" and "." both pass.
                    if (!Regex.IsMatch(sValue, @"^[0-9.]+$"))
                        return false;
                    break;
                case 13: //'NullEmptyValidator
                    // Unlike code 1, whitespace-only text and "0" pass; only null or empty text
                    // fails.
                    if (string.IsNullOrEmpty(sValue))
                        return false;
                    break;
                case 14: //'AlphaNumericHyphenValidator
                    if (!Regex.IsMatch(sValue, @"^[A-Za-z0-9._\-]+$"))
                        return false;
                    break;
                case 15: //'AlphaNumericSpaceNameValidator
                    if (!Regex.IsMatch(sValue, @"^[A-Za-z0-9._\- ]+$"))
                        return false;
                    break;
            }

            return true;
        }
    }
}
