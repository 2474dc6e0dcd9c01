namespace Fetch.Manager.Storages
{
    /*
     * Represents a response from exchange containing a custom property headerDto.
     */
    public class MessageHeaderDto
    {
        /// <summary>
        /// Both values are stored as passed in; neither is checked for null or format.
        /// </summary>
        public MessageHeaderDto(string name, string value)
        {
            Name = name;
            Value = value;
        }
        /*
         * The name of the header, ie. 'HasAttachment'
         */
        public string Name { get; set; }

        /*
         * The value of the header,ie. 'true'
         */
        public string Value { get; set; }
    }
}
