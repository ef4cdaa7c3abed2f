/*
 * Holds one town's current weather plus five groups of values (max and min temperature, hourly
 * text, image and code), and tells bound views when Name changes. Only the Name property raises
 * PropertyChanged; writing the name field directly, as copie does, notifies nobody. copie builds a
 * new Town with every field copied, while event subscribers stay with the original.
 */
using System.Reflection;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Channels;
using System.Net.NetworkInformation;
using System.ComponentModel;

namespace QuaviZo.sources
{
    /// <summary>
    /// Microenqute
    /// </summary>
    [Obfuscation(Exclude = true)]
	public class Town : INotifyPropertyChanged
	{
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when at least one handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// XmlIgnore keeps Name out of XML, so serialization carries the public name field instead
        /// and the value is not written twice.
        /// </summary>
        [XmlIgnore]
        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Each field is assigned by value. The string fields share immutable instances, so
        /// changing a field on the copy never changes the original.
        /// </summary>
        public Town copie()
        {
            Town t = new Town();
            t.name = name;
            t.temp = temp;
            t.desc = desc;
            t.winddir = winddir;
            t.windspeed = windspeed;
            t.precip = precip;
            t.humidity = humidity;
            t.visibility = visibility;
            t.pressure = pressure;
            t.cloudcover = cloudcover;
            t.img = img;
            t.weatherCode = weatherCode;
            t.currentTime = currentTime;
            t.sunrise = sunrise;
            t.sunset = sunset;
            t.FeelsLikeC = FeelsLikeC;
            t.hourly = hourly;
            t.tempMaxJ = tempMaxJ;
            t.tempMinJ = tempMinJ;
            t.hourlyJ = hourlyJ;
            t.imgJ = imgJ;
            t.wCJ = wCJ;
            t.tempMaxJ1 = tempMaxJ1;
            t.tempMinJ1 = tempMinJ1;
            t.hourlyJ1 = hourlyJ1;
            t.imgJ1 = imgJ1;
            t.wCJ1 = wCJ1;
            t.tempMaxJ2 = tempMaxJ2;
            t.tempMinJ2 = tempMinJ2;
            t.hourlyJ2 = hourlyJ2;
            t.imgJ2 = imgJ2;
            t.wCJ2 = wCJ2;
            t.tempMaxJ3 = tempMaxJ3;
            t.tempMinJ3 = tempMinJ3;
            t.hourlyJ3 = hourlyJ3;
            t.imgJ3 = imgJ3;
            t.wCJ3 = wCJ3;
            t.tempMaxJ4 = tempMaxJ4;
            t.tempMinJ4 = tempMinJ4;
            t.hourlyJ4 = hourlyJ4;
            t.imgJ4 = imgJ4;
            t.wCJ4 = wCJ4;
            t.orig_name = orig_name;

            return t;
        }

        public string name = "";
        public string desc = "";
        public int temp = 0;
        public string winddir = "";
        public int windspeed = 0;
        public float precip = 0;
        public float humidity = 0;
        public int visibility = 0;
        public int pressure = 0;
        public int cloudcover = 0;
        public string img = "";
        public int weatherCode = 0;
        public string currentTime = "";
        public string sunrise = "";
        public string sunset = "";
        public int FeelsLikeC = 0;
        public string hourly = "";
        /// <summary>
        /// The unsuffixed group and the J1 to J4 groups share one layout: max temperature, min
        /// temperature, hourly text, image and weather code. copie copies all five groups.
        /// </summary>
        public int tempMaxJ = 0;
        public int tempMinJ = 0;
        public string hourlyJ = "";
        public string imgJ = "";
        public int wCJ = 0;
        public int tempMaxJ1 = 0;
        public int tempMinJ1 = 0;
        public string hourlyJ1 = "";
        public string imgJ1 = "";
        public int wCJ1 = 0;
        public int tempMaxJ2 = 0;
        public int tempMinJ2 = 0;
        public string hourlyJ2 = "";
        public string imgJ2 = "";
        public int wCJ2 = 0;
        public int tempMaxJ3 = 0;
        public int tempMinJ3 = 0;
        public string hourlyJ3 = "";
        public string imgJ3 = "";
        public int wCJ3 = 0;
        public int tempMaxJ4 = 0;
        public int tempMinJ4 = 0;
        public string hourlyJ4 = "";
        public string imgJ4 = "";
        public int wCJ4 = 0;
        public string orig_name = "";
	}
}
