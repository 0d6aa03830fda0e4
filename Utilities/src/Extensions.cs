/*
 * Small extension helpers: an Id-attribute check on XML elements, bulk adding to an observable
 * collection, and a streaming line counter that reads a stream in one-megabyte blocks and counts
 * the first kind of line-break character it meets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Utilities
{
    public static class Extensions
    {
        const char CR = '\r';
        const char LF = '\n';
        const char NULL = (char) 0;

        /// <summary>
        /// Returns false when id is null or the element has no Id attribute; otherwise the match is
        /// ordinal and case-sensitive.
        /// </summary>
        public static bool HasId(this XElement x, string id)
        {
            return id?.Equals(x.Attribute("Id")?.Value) ?? false;
        }

        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            // The items are copied to a list first, then added one at a time, so each addition
            // raises its own change notification.
            items.ToList().ForEach(collection.Add);
        }

        [DebuggerStepThrough]
        public static long CountLines(this Stream stream, Encoding encoding = null)
        {
            if (stream == null)
            {
                throw new NoNullAllowedException("Parameter stream cannot be null");
            }

            var lineCount = 0L;

            const int byteBufferSize = 1024 * 1024;
            var byteBuffer = new byte[byteBufferSize];
            // Whichever of CR or LF appears first becomes the only terminator counted from then
            // on, so "a\r\nb" counts one break at '\r' and ignores the '\n'.
            var detectedEOL = NULL;
            var currentChar = NULL;
            long read;

            // With no encoding, ASCII or UTF-8, each byte is used directly as a char; UTF-8
            // multibyte sequences only use bytes from 0x80 up, so they never match CR or LF.
            if (encoding == null || encoding.Equals(Encoding.ASCII) || encoding.Equals(Encoding.UTF8))
            {
                while ((read = stream.Read(byteBuffer, 0, byteBufferSize)) > 0)
                {
                    for (var i = 0; i < read; i++)
                    {
                        currentChar = (char)byteBuffer[i];

                        if (detectedEOL != NULL)
                        {
                            if (currentChar == detectedEOL)
                            {
                                lineCount++;
                            }
                        }
                        else if (currentChar == LF || currentChar == CR)
                        {
                            detectedEOL = currentChar;
                            lineCount++;
                        }
                    }
                }
            }
            else
            {
                var charBuffer = new char[byteBufferSize];

                while ((read = stream.Read(byteBuffer, 0, byteBufferSize)) > 0)
                {
                    var charCount = encoding.GetChars(byteBuffer, 0, (int)read, charBuffer, 0);
                    for (var i = 0; i < charCount; i++)
                    {
                        currentChar = charBuffer[i];

                        if (detectedEOL != NULL)
                        {
                            if (currentChar == detectedEOL)
                            {
                                lineCount++;
                            }
                        }
                        else if (currentChar == LF || currentChar == CR)
                        {
                            detectedEOL = currentChar;
                            lineCount++;
                        }
                    }
                }
            }

            // A last line without a trailing break still counts: "a\r\nb" ends on 'b' and gives 2,
            // while an empty stream leaves currentChar as NUL and returns 0.
            if (currentChar != LF && currentChar != CR && currentChar != NULL)
            {
                lineCount++;
            }

            return lineCount;
        }

    }
}
