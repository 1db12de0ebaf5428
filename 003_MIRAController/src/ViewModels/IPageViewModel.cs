namespace MIRAController.ViewModels
{
    public interface IPageViewModel
    {
        string Name { get; set; }
        /// <summary>
        /// This method is called When the page is being displayed
        /// </summary>
        void Setup();

        /// <summary>
        /// This method is called When the page is not being displayed anymore
        /// </summary>
        void TearDown();

        bool IsEnabled { get; set; }
        /// <summary>
        /// Selected is separate from IsSelectable and IsEnabled, so each flag is set on its own.
        /// </summary>
        bool Selected { get; set; }

        bool IsSelectable { get; set; }
    }
}
