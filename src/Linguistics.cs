/*
 * Matches words in server text, comparing by ordinal value and ignoring case, to recognise replies
 * such as password and nickname service notices. Messages are split into words on spaces and on
 * the characters . , and ;. The Is… checks combine tests for single words with tests for runs of
 * adjacent words.
 */
using System;

namespace monochrome
{
   class Linguistics
   {
      public static StringComparer WordComparer
      {
         get { return StringComparer.OrdinalIgnoreCase; }
      }

      public static bool WordPresent(string[] words, string word)
      {
         StringComparer comparer = WordComparer;
         foreach (string w in words)
         {
            if (comparer.Equals(w, word))
               return true;
         }

         return false;
      }

      /// <summary>
      /// Compares the sequence with the words starting at wordsBase; the caller must keep wordsBase
      /// + sequence.Length within words.
      /// </summary>
      static bool __WordSequencePresent_Match(string[] words, string[] sequence, int wordsBase)
      {
         StringComparer comparer = WordComparer;
         for (int si=0 ; si<sequence.Length ; si++)
         {
            if (!comparer.Equals(words[wordsBase + si], sequence[si]))
#pragma warning disable format // @formatter:off
               return false;
#pragma warning restore format // @formatter:on
         }

         return true;
      }

      public static bool WordSequencePresent(string[] words, string[] sequence)
      {
         // Tries every start position from which the whole sequence still fits: 5 words and a
         // 2-word sequence give starts 0 to 3. If the sequence is longer than words, the bound is
         // negative and the loop does not run. An empty sequence matches at start 0.
         for (int wi=0; wi<=(words.Length-sequence.Length) ; wi++)
         {
            if (__WordSequencePresent_Match(words, sequence, wi))
               return true;
         }

         return false;
      }

      /// <summary>
      /// True when every word of list occurs somewhere in words, in any order; an empty list gives
      /// true.
      /// </summary>
      public static bool WordsPresent(string[] words, string[] list)
      {
         foreach (string w in list)
         {
            if (!WordPresent(words, w))
               return false;
         }

         return true;
      }

      /// <summary>
      /// True when at least one word of list occurs in words; an empty list gives false.
      /// </summary>
      public static bool WordsPresentAny(string[] words, string[] list)
      {
         foreach (string w in list)
         {
            if (WordPresent(words, w))
               return true;
         }

         return false;
      }

      public static string[] StringToWords(string msg)
      {
         // Empty pieces between adjacent separators are dropped, so "ok.  done" yields two words.
         return msg.Split(new char[] { ' ', '.', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
      }

      public static bool IsMsgPasswordIncorrect(string msg)
      {
         string[] words = StringToWords(msg);
         return WordPresent(words, "password")
             && WordPresent(words, "incorrect");
      }

      public static bool IsMsgNickNotRegistered(string msg)
      {
         string[] words = StringToWords(msg);
         // Either form of the noun is accepted, but "not registered" must appear as adjacent words
         // in that order.
         return (WordPresent(words, "nick") || WordPresent(words, "nickname"))
             && WordSequencePresent(words, ["not", "registered"]);
      }

      public static bool IsMsgPasswordAccepted(string msg)
      {
         string[] words = StringToWords(msg);
         return WordPresent(words, "password")
             && WordPresent(words, "accepted");
      }

      public static bool WordSequencePresent(string[] words, string sequence)
      {
         return WordSequencePresent(words, StringToWords(sequence));
      }

      public static bool WordSequencePresent(string? msg, string sequence)
      {
         if (msg == null)
            return false;

         return WordSequencePresent(StringToWords(msg), sequence);
      }

      public static bool IsMsgSuccessfullyIdentified(string msg)
      {
         string[] words = StringToWords(msg);
         if (WordSequencePresent(words, "successfully identified"))
            return true;
         if (WordSequencePresent(words, "password accepted"))
            return true;
         if (WordSequencePresent(words, "now logged in"))
            return true;
         if (WordSequencePresent(words, "now identified"))
            return true;

         return false;
      }
   }
}
