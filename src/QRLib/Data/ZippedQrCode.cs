/*
 * Wraps encoded image bytes in a bindable WPF BitmapImage with an index, keeping the source stream
 * so the same bytes can later be written to a file and then released on Dispose.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Shared.Base;
using Common;

namespace QRLib.Data
{
  public class ZippedQrCode: BasePropertyChanged, IDisposable
  {
      private BitmapImage _image;
      private int _index;
    

    public BitmapImage Image
    {
        get { return _image; }
        set
        {
            _image = value;
            RaisePropertyChanged("Image");
        }
    }

    public int Index
    {
        get { return _index; }
        set
        {
            _index = value;
            RaisePropertyChanged("Index");
        }
    }

      public ZippedQrCode(byte[] data, int index)
    {
        Index = index;
        var st = new BitmapImage();
        st.BeginInit();
        // The MemoryStream stays attached as StreamSource; Save rewinds it and Dispose closes it.
        st.StreamSource = new MemoryStream(data);
        st.EndInit();
        Image = st;
    }

    public void Save(string fileName)
    {
      try
      {
        // File.OpenWrite does not truncate, so an existing longer file would keep trailing bytes
        // without this delete.
        if (File.Exists(fileName))
          File.Delete(fileName);
        using (var fs = File.OpenWrite(fileName))
        {
          Image.StreamSource.Position = 0;
          CommonUtils.CopyStream(Image.StreamSource, fs);
        }
      } catch (Exception ex)
      {
        // Any failure is shown in a message box and not rethrown, so callers cannot tell whether
        // the save succeeded.
        MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    public void Dispose()
    {
      // A second Dispose returns here because Image was cleared the first time.
      if (Image == null)
        return;
      Image.StreamSource.Dispose();
      Image = null;
    }
  }
}
