/*
 * Holds one row of the update window's file list as a bindable model, together with the state and
 * mode enums. Each setter stores the value and raises PropertyChanged with the property's name,
 * which CallerMemberName supplies, so bound views refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TORREBEX.Tools
{
    public enum UpdateState
    {
        Wait,
        Updating,
        Deleting,
        Failed,
        Success
    }

    public enum UpdateMode
    {
        FileLibary,
        Web
    }

    /// <summary>
    /// 更新窗口文件列表的一行
    /// </summary>
    public class UpdateInfoModel : INotifyPropertyChanged
    {
        private int _fileId;
        private string _fileName;
        private string _fileSizeDesc;
        private UpdateState _fileStatus;
        private int _progress;
        private string _comment;
        /// <summary>
        /// New rows start selected for update.
        /// </summary>
        private bool _update = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public int FileId { get => _fileId; set => Set(ref _fileId, value); }

        public string FileName { get => _fileName; set => Set(ref _fileName, value); }

        public string FileSizeDesc { get => _fileSizeDesc; set => Set(ref _fileSizeDesc, value); }

        public UpdateState FileStatus { get => _fileStatus; set => Set(ref _fileStatus, value); }

        public int Progress { get => _progress; set => Set(ref _progress, value); }

        public string Comment { get => _comment; set => Set(ref _comment, value); }

        /// <summary>
        /// 是否更新此文件（勾选）
        /// </summary>
        public bool Update { get => _update; set => Set(ref _update, value); }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // The event fires even when the new value equals the old one.
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
