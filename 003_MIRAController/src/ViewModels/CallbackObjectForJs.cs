/*
 * Forwards six kinds of notification to delegates supplied at construction, each through a public
 * method that queues the matching delegate on the WPF application dispatcher instead of running it
 * on the calling thread. Every method returns as soon as the work is queued. Notifications are
 * therefore handled in queue order at Normal priority on the dispatcher's thread.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace MIRAController.ViewModels
{
    public class CallbackObjectForJs
    {
        /// <summary>
        /// Assigned only by the constructor and never changed, so a null delegate passed in fails
        /// only when its queued call runs.
        /// </summary>
        private readonly Action _initCallBack;
        private readonly Action _componentReadyCallBack;
        private readonly Action<bool> _saveMapEnabled;
        private readonly Action<double> _updateZoomLevelCallBack;
        private readonly Action _uploadLayerCallBack;
        private readonly Action _saveOfflineMapAreaCallBack;

        public CallbackObjectForJs(Action initCallBack, Action componentReadyCallBack, Action<bool> saveMapEnabled, Action<Double> updateZoomLevelCallBack, Action uploadLayerCallBack, Action saveOfflineMapAreaCallBack)
        {
            _initCallBack = initCallBack;
            _componentReadyCallBack = componentReadyCallBack;
            _saveMapEnabled = saveMapEnabled;
            _updateZoomLevelCallBack = updateZoomLevelCallBack;
            _uploadLayerCallBack = uploadLayerCallBack;
            _saveOfflineMapAreaCallBack = saveOfflineMapAreaCallBack;
        }

        public void ComponentReady()
        {
            // BeginInvoke does not wait for the callback to run; if the dispatcher is null, the
            // notification is dropped without error.
            Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _componentReadyCallBack();
            }));
        }

        public void Init()
        {
            Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _initCallBack();
            }));
        }

        public void SaveMapEnabled(bool enabled)
        {
            Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The lambda captures enabled, so the value given at call time reaches the
                // delegate even though the delegate runs later.
                _saveMapEnabled(enabled);
            }));
        }

        public void ZoomLevel(double zoomLevel)
        {
            // For example, ZoomLevel(12.5) queues a call that later passes 12.5 to the delegate.
            Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _updateZoomLevelCallBack(zoomLevel);
            }));
        }

        public void UploadLayer()
        {
            Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _uploadLayerCallBack();
            }));
        }

        public void SaveOfflineMapArea()
        {
            // Follows the same pattern, so completion is not reported back to the caller.
            Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _saveOfflineMapAreaCallBack();
            }));
        }
    }
}
