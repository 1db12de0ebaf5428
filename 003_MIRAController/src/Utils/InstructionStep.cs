namespace MIRAController.Utils
{
    /// <summary>
    /// One numbered step of the preparation instructions. A step with a CommandParameter offers a
    /// link, titled LinkText, that runs PrepareViewModel.InstructionCommand with that parameter.
    /// </summary>
    public class InstructionStep
    {
        public int Number { get; set; }
        public string Text { get; set; }
        public string LinkText { get; set; }
        public string CommandParameter { get; set; }
    }
}
