/*
 * Produces arrays of pseudo-random bytes from System.Random, and character arrays made by widening
 * each random byte to a char, so every char falls between 0 and 255. PFRandomWords has no
 * behaviour beyond its constructor.
 */
using System;
using System.Text;

namespace PFRandomData
{
    public class RandomBytes
    {
        Random _random = new Random();

        public RandomBytes() { }

        public byte[] GenerateRandomBytes(int numBytesToGenerate)
        {
            // A count of zero gives empty arrays, while a negative count makes the array
            // allocation throw.
            byte[] byteArray = new byte[numBytesToGenerate];
            _random.NextBytes(byteArray);
            return byteArray;
        }
        public char[] GenerateRandomChars(int numCharsToGenerate)
        {
            byte[] byteArray = this.GenerateRandomBytes(numCharsToGenerate);
            char[] charArray = new Char[numCharsToGenerate];
            for (int i = 0; i < numCharsToGenerate; i++)
            {
                charArray[i] = (char)byteArray[i];
            }
            return charArray;
        }
    }


    public class PFRandomWords
    {
        StringBuilder _msg = new StringBuilder();

        public PFRandomWords()
        {

        }
    }
}
