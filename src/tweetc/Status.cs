/*
 * Plain holder for one fetched item: its id, author name, text and creation time.
 */
using System;

namespace tweetc
{
    class Status
    {
        public string Id { get; set; }
        public string UserName { get; set; }
        public string Text { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
