/*
 * Plain holder for one result's name, birth date, text, file name and receive date, all strings.
 */
namespace qualavex.agent.net.results
{
    public class ResultEntity
    {
        public string FullName { get; set; }
        public string DateOfBirth { get; set; }
        public string ResultText { get; set; }
        public string Filename { get; set; }
        public string ReceiveDate { get; set; }

    }
}
