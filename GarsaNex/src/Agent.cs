/*
 * Defines an abstract base for objects that hold a scene and a shape, must implement Update, and
 * may override handlers for touch and six button clicks.
 */
namespace GarsaNex
{
    public abstract class Agent
    {
        public Scene scene;
        public abstract void Update();
        public Shape shape { get; set; }

        /// <summary>
        /// The handlers do nothing by default, so a subclass overrides only the inputs it reacts
        /// to.
        /// </summary>
        public virtual void OnTouch() { }
        public virtual void ForwardButton_Clicked() { }
        public virtual void DownloadButton_Clicked() { }
        public virtual void BackButton_Clicked() { }
        public virtual void StopButton_Clicked() { }
        public virtual void LeftButton_Clicked() { }
        public virtual void RightButton_Clicked() { }
    }
}
