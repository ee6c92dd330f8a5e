/*
 * Reads a whole firmware image file into memory. The file has an 18-byte header: an 8-byte ASCII
 * product id, 8 bytes of little-endian DateTime ticks, and a major and a minor version byte. After
 * the header come flash pages of 2054 bytes. The constructor rejects sizes that don't divide into
 * whole pages, and GetFlashPage copies out one page by index.
 */
using System;
using System.IO;
using System.Text;

namespace brabevex.SpiMaster {
    public class Firmware {
        private const int FLASH_PAGE_SIZE = 2048 + 6;
        private const int LENGTH_PRODUCT_ID = 8;
        private const int LENGTH_DATE_TIME = 8;
        private const int LENGTH_VERSION = 2;
        private const int LENGTH_HEADER = LENGTH_PRODUCT_ID + LENGTH_DATE_TIME + LENGTH_VERSION;

        public Firmware(string path) {
            m_path = path;
            m_image = File.ReadAllBytes(path);

            // Example: 18 + 3 × 2054 = 6180 bytes gives 3 pages. An 18-byte file passes with 0
            // pages, while a file shorter than 18 bytes gives a negative remainder and throws.
            if ((m_image.Length - LENGTH_HEADER) % FLASH_PAGE_SIZE != 0) {
                throw new ArgumentException("The size of the firmware image is not valid.");
            }
        }

        public string Path {
            get {
                return m_path;
            }
        }

        public string ProductId {
            get {
                // Every NUL is removed, not only the trailing padding.
                return Encoding.ASCII.GetString(m_image, 0, LENGTH_PRODUCT_ID).Replace("\0", "");
            }
        }

        public DateTime DateTime {
            get {
                return new DateTime(
                    m_image[LENGTH_PRODUCT_ID + 0] | ((long)m_image[LENGTH_PRODUCT_ID + 1] << 8) |
                        ((long)m_image[LENGTH_PRODUCT_ID + 2] << 16) | ((long)m_image[LENGTH_PRODUCT_ID + 3] << 24) |
                        ((long)m_image[LENGTH_PRODUCT_ID + 4] << 32) | ((long)m_image[LENGTH_PRODUCT_ID + 5] << 40) |
                        ((long)m_image[LENGTH_PRODUCT_ID + 6] << 48) | ((long)m_image[LENGTH_PRODUCT_ID + 7] << 56)
                    );
            }
        }

        public Version Version {
            get {
                return new Version(m_image[LENGTH_PRODUCT_ID + LENGTH_DATE_TIME + 0], m_image[LENGTH_PRODUCT_ID + LENGTH_DATE_TIME + 1]);
            }
        }

        public int FlashPageCount {
            get {
                return (m_image.Length - LENGTH_HEADER) / FLASH_PAGE_SIZE;
            }
        }

        public byte[] GetFlashPage(int index) {
            if (index >= FlashPageCount) {
                throw new ArgumentException("The firmware image does not contain the specified flash page.");
            }

            var value = new byte[FLASH_PAGE_SIZE];
            for (var i = 0; i < FLASH_PAGE_SIZE; i++) {
                // Page n starts at 18 + n × 2054, so page 1 starts at byte 2072.
                value[i] = m_image[index * FLASH_PAGE_SIZE + i + LENGTH_HEADER];
            }

            return value;
        }

        private readonly string m_path;
        private readonly byte[] m_image;
    }
}
