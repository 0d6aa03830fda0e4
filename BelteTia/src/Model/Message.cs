/*
 * A status text flagged as error or not, stamped with local time at construction; init lets an
 * object initializer replace that time.
 */
using System;

namespace BelteTia.Model
{
    public class Message
    {
        public bool IsError { get; set; }
        public bool IsNoError => !IsError;
        public string Text { get; set; }

        public DateTime CreationDate { get; init; }

        public Message()
        {
            CreationDate = DateTime.Now;
        }
    }
}
