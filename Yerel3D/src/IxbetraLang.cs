/*
 * Keeps the current interface language, one of six codes, and translates Turkish interface strings
 * into it. The static constructor picks the language once, from a saved choice or the system
 * culture. SetLanguage or CycleNext change it later, and both save the new choice. TranslateText
 * looks a Turkish string up in a fixed table. TranslateTree walks a WPF logical tree, sets the
 * flow direction and rewrites window titles, string headers and string text or content. The first
 * text seen on each element is remembered, so a later walk after a language change still
 * translates from the Turkish source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Yerel3D
{
    public static class IxbetraLang
    {
        /// <summary>
        /// Order matters here. CycleNext steps through this array, and each translation array below
        /// holds one entry per code after "tr", in the same order: en, de, ru, es, ar.
        /// </summary>
        public static readonly string[] Supported = new string[] { "tr", "en", "de", "ru", "es", "ar" };

        /// <summary>
        /// Lives under the per-user roaming application data folder. The file holds only the
        /// two-letter code and is written only by SetLanguage.
        /// </summary>
        private static readonly string LangFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixbetra3D", "lang.txt");

        /// <summary>
        /// Always one of Supported, because it is assigned only by LoadOrDetect or SetLanguage, and
        /// both fall back to "en".
        /// </summary>
        private static string _current;

        /// <summary>
        /// Maps an element to its untranslated text. Keys are held weakly, so an entry goes away
        /// with its element and the table never keeps a closed window alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, string> _origTextMap = new ConditionalWeakTable<object, string>();

        /// <summary>
        /// The same for window titles and headers, kept apart so an element's content does not
        /// find its title or header.
        /// </summary>
        private static readonly ConditionalWeakTable<object, string> _origHeaderMap = new ConditionalWeakTable<object, string>();

        /// <summary>
        /// Maps Turkish source text to five translations, ordered as Supported without "tr".
        /// Lookups are ordinal, so a key must match exactly, including punctuation, case and emoji.
        /// </summary>
        private static readonly Dictionary<string, string[]> _dict;

        /// <summary>
        /// Static field initializers, LangFilePath among them, run before this body, so
        /// LoadOrDetect can use the path. Dictionary.Add throws on a duplicate key, which would
        /// fail the type initializer and make every later use of the class throw. Each Turkish
        /// string may therefore appear only once.
        /// </summary>
        static IxbetraLang()
        {
            var d = new Dictionary<string, string[]>(StringComparer.Ordinal);
            // Every array needs exactly five entries. TranslateText indexes up to 4, so a shorter
            // array would throw IndexOutOfRangeException for the later languages.
            d.Add("👤 Hesabım (Giriş Yapılmadı)", new string[] { "👤 My Account (Not Signed In)", "👤 Mein Konto (Abgemeldet)", "👤 Аккаунт (Не выполнен вход)", "👤 Mi Cuenta (Sin sesión)", "👤 حسابي (غير مسجل)" });
            d.Add("Giriş Yap", new string[] { "Sign In", "Anmelden", "Войти", "Iniciar sesión", "تسجيل الدخول" });
            d.Add("Çıkış Yap", new string[] { "Sign Out", "Abmelden", "Выйти", "Cerrar sesión", "تسجيل الخروج" });
            d.Add("🔒 Giriş Gerekli", new string[] { "🔒 Sign In Required", "🔒 Anmeldung erforderlich", "🔒 Требуется вход", "🔒 Inicio requerido", "🔒 يلزم تسجيل الدخول" });
            d.Add("🔄 Eşitle", new string[] { "🔄 Sync", "🔄 Sync", "🔄 Обновить", "🔄 Sincr.", "🔄 مزامنة" });
            d.Add("3 Günlük Deneme için Giriş Yapın", new string[] { "Sign in for 3-Day Free Trial", "Für 3-Tage-Test anmelden", "Войдите для 3-дневного теста", "Inicia sesión para 3 días gratis", "سجل الدخول لتجربة 3 أيام مجاناً" });
            d.Add("📋 Davet Linki", new string[] { "📋 Invite Link", "📋 Einladungslink", "📋 Ссылка", "📋 Invitar", "📋 رابط الدعوة" });
            d.Add("🔒 Lisans Satın Al / Aktif Et", new string[] { "🔒 Buy / Activate License", "🔒 Lizenz kaufen / aktivieren", "🔒 Купить / Активировать", "🔒 Comprar / Activar licencia", "🔒 شراء / تفعيل الترخيص" });
            d.Add("⚡ 3D Modele Dönüştür", new string[] { "⚡ Convert to 3D Model", "⚡ In 3D-Modell umwandeln", "⚡ Создать 3D-модель", "⚡ Convertir a Modelo 3D", "⚡ تحويل إلى نموذج 3D" });
            d.Add("✨ AI Görüntü İşleme", new string[] { "✨ AI Image Processing", "✨ KI-Bildbearbeitung", "✨ ИИ Обработка фото", "✨ Procesamiento de Imagen IA", "✨ معالجة الصور بالذكاء الاصطناعي" });
            d.Add("Ultra HD Kalite", new string[] { "Ultra HD Quality", "Ultra HD Qualität", "Качество Ultra HD", "Calidad Ultra HD", "جودة Ultra HD" });
            d.Add("Seçili resmi tek tıkla netleştirin veya arka planını şeffaf olarak temizleyin.", new string[] { "Upscale selected image or remove its background to transparent PNG in one click.", "Schärfen Sie das ausgewählte Bild oder entfernen Sie den Hintergrund mit einem Klick.", "Улучшите четкость выбранного фото или удалите фон в один клик.", "Mejora la nitidez o elimina el fondo a PNG transparente en un clic.", "حسّن دقة الصورة المحددة أو أزل الخلفية إلى PNG شفاف بنقرة واحدة." });
            d.Add("Akıllı Netlik (Doğal & Keskin)", new string[] { "Smart Clarity (Natural & Crisp)", "Intelligente Schärfe (Natürlich)", "Умная четкость (Естественно)", "Nitidez Inteligente (Natural)", "وضوح ذكي (طبيعي وحاد)" });
            d.Add("2x Ultra HD (Süper Çözünürlük)", new string[] { "2x Ultra HD (Super Resolution)", "2x Ultra HD (Super-Auflösung)", "2x Ultra HD (Суперразрешение)", "2x Ultra HD (Súper Resolución)", "2x Ultra HD (دقة فائقة)" });
            d.Add("Arka planı silerken nesneyi de netleştir", new string[] { "Also enhance subject while removing background", "Motiv beim Freistellen ebenfalls schärfen", "Улучшать объект при удалении фона", "Mejorar también el objeto al quitar el fondo", "تحسين العنصر أيضاً أثناء إزالة الخلفية" });
            d.Add("🔍 Seçili Resmi Netleştir (HD)", new string[] { "🔍 Enhance Selected Image (HD)", "🔍 Bild schärfen (HD)", "🔍 Улучшить фото (HD)", "🔍 Mejorar Imagen (HD)", "🔍 تحسين الصورة المحددة (HD)" });
            // The key keeps the U+FE0F variation selector after the scissors sign. The same text
            // without the selector would not match.
            d.Add("✂\uFE0F Arka Planı Kaldır (Şeffaf PNG)", new string[] { "✂\uFE0F Remove Background (Transparent PNG)", "✂\uFE0F Hintergrund entfernen (PNG)", "✂\uFE0F Удалить фон (PNG)", "✂\uFE0F Quitar Fondo (PNG)", "✂\uFE0F إزالة الخلفية (PNG شفاف)" });
            d.Add("📐 Akıllı Parça Dizimi (Nesting)", new string[] { "📐 Smart Part Nesting", "📐 Intelligentes Nesting", "📐 Умный раскрой (Nesting)", "📐 Anidado Inteligente (Nesting)", "📐 التعشيش الذكي للقطع (Nesting)" });
            d.Add("Seçili parçaları sıfır çakışma ve minimum fire ile plakaya otomatik yerleştirin.", new string[] { "Automatically pack selected parts onto sheets with zero overlap and minimal waste.", "Platzieren Sie ausgewählte Teile automatisch ohne Überlappung auf der Platte.", "Автоматически размещайте детали на листе без пересечений и с минимумом отходов.", "Coloca automáticamente las piezas en planchas sin solapamiento y mínimo desperdicio.", "رتب القطع المحددة تلقائياً على الألواح بدون تداخل وبأقل هدر ممكن." });
            d.Add("🧩 Akıllı Nesting Penceresini Aç", new string[] { "🧩 Open Smart Nesting Window", "🧩 Nesting-Fenster öffnen", "🧩 Открыть окно раскроя", "🧩 Abrir Ventana de Nesting", "🧩 فتح نافذة التعشيش الذكي" });
            d.Add("📐 ACM Kompozit Panel", new string[] { "📐 ACM Composite Panel", "📐 ACM-Verbundplatte", "📐 ACM Композитные кассеты", "📐 Panel Compuesto ACM", "📐 ألواح الكلادينج ACM" });
            d.Add("3D Cephe & Kaset", new string[] { "3D Facade & Cassette", "3D-Fassade & Kassette", "3D Фасад и Кассета", "Fachada 3D y Casete", "واجهات 3D وكاسيت" });
            d.Add("Alüminyum kompozit cephe modülasyonu, 3D kaset bükümleri, derz ve 2D açılım tasarlayın.", new string[] { "Design aluminum composite facades, 3D folded cassettes, V-grooves and 2D flat patterns.", "Entwerfen Sie ACM-Fassaden, 3D-Kassetten, V-Nuten und 2D-Abwicklungen.", "Проектируйте фасады из АКП, 3D-кассеты, V-пазы и 2D-развертки.", "Diseña fachadas ACM, casetes 3D, ranuras en V y desarrollos 2D.", "صمم واجهات الكلادينج والكاسيت ثلاثي الأبعاد ومسارات الحفر والتفريد 2D." });
            d.Add("📐 ACM 3D Panel Tasarımını Aç", new string[] { "📐 Open ACM 3D Panel Designer", "📐 ACM 3D-Designer öffnen", "📐 Открыть ACM 3D Дизайнер", "📐 Abrir Diseñador ACM 3D", "📐 فتح مصمم ألواح ACM 3D" });
            d.Add("Resim veya çizimi seçip ilgili işlem butonuna basın.", new string[] { "Select an image or vector drawing and click an action.", "Wählen Sie ein Bild oder eine Zeichnung aus und klicken Sie auf eine Aktion.", "Выберите изображение или вектор и нажмите кнопку действия.", "Selecciona una imagen o dibujo y pulsa una acción.", "حدد صورة أو رسماً واضغط على زر العملية المطلوبة." });
            d.Add("Sürüm Güncel", new string[] { "Up to Date", "Aktuell", "Актуальная версия", "Actualizado", "محدث" });
            d.Add("🔄 Güncellemeleri Kontrol Et", new string[] { "🔄 Check for Updates", "🔄 Nach Updates suchen", "🔄 Проверить обновления", "🔄 Buscar actualizaciones", "🔄 التحقق من التحديثات" });
            d.Add("💬 Destek & Öneri Hattı (Mesaj Yaz)", new string[] { "💬 Support & Feedback (Send Message)", "💬 Support & Feedback", "💬 Поддержка и предложения", "💬 Soporte y Sugerencias", "💬 الدعم والاقتراحات (إرسال رسالة)" });
            d.Add("IXBETRA 3D - Yuvalama", new string[] { "IXBETRA 3D - Nesting", "IXBETRA 3D - Nesting", "IXBETRA 3D - Раскрой", "IXBETRA 3D - Anidado", "IXBETRA 3D - التعشيش" });
            d.Add("Ana", new string[] { "Main", "Haupt", "Основное", "Principal", "الرئيسية" });
            d.Add("Düzen", new string[] { "Layout", "Layout", "Макет", "Diseño", "التخطيط" });
            d.Add("Levha boyutu", new string[] { "Sheet Size", "Plattengröße", "Размер листа", "Tamaño de plancha", "حجم اللوح" });
            d.Add("Etkin sayfa boyutunu kullanın", new string[] { "Use active page size", "Aktive Seitengröße verwenden", "Использовать размер страницы", "Usar tamaño de página activa", "استخدام حجم الصفحة النشطة" });
            d.Add("Yerleştirme seçenekleri", new string[] { "Nesting Options", "Nesting-Optionen", "Параметры раскроя", "Opciones de anidado", "خيارات التعشيش" });
            d.Add("İçeriye izin ver", new string[] { "Allow inside holes", "In Innenkonturen platzieren", "Размещать внутри вырезов", "Permitir dentro de huecos", "السماح بالوضع داخل الفراغات" });
            d.Add("Plaka Yerleşimi & Çıktı", new string[] { "Sheet Layout & Output", "Plattenlayout & Ausgabe", "Расположение и вывод", "Diseño de plancha y salida", "تخطيط اللوح والإخراج" });
            d.Add("Plaka çerçevelerini CorelDRAW'a çiz", new string[] { "Draw sheet frames in CorelDRAW", "Plattenrahmen in CorelDRAW zeichnen", "Рисовать рамки листов в CorelDRAW", "Dibujar marcos de plancha en CorelDRAW", "رسم إطارات الألواح في CorelDRAW" });
            d.Add("Orijinal şekilleri koru (Kopya oluştur)", new string[] { "Keep original shapes (Make copy)", "Originale behalten (Kopie erstellen)", "Сохранить оригиналы (Создать копию)", "Conservar originales (Crear copia)", "الاحتفاظ بالأشكال الأصلية (نسخة)" });
            d.Add("Her plakayı ayrı Corel sayfasına koy", new string[] { "Place each sheet on a separate page", "Jede Platte auf eigene Seite legen", "Каждый лист на отдельной странице", "Poner cada plancha en página separada", "وضع كل لوح في صفحة منفصلة" });
            d.Add("Plaka altına kullanım bilgisi yaz", new string[] { "Write usage stats below sheet", "Auslastung unter Platte schreiben", "Писать статистику под листом", "Escribir estadísticas debajo", "كتابة إحصائيات الاستخدام أسفل اللوح" });
            d.Add("Kapsayıcı & Etkileşim", new string[] { "Container & Interaction", "Container & Interaktion", "Контейнер и взаимодействие", "Contenedor e interacción", "الحاوية والتفاعل" });
            d.Add("En büyük dikdörtgeni kapsayıcı yap", new string[] { "Use largest rectangle as container", "Größtes Rechteck als Container", "Наибольший прямоугольник как контейнер", "Usar rectángulo mayor como contenedor", "استخدام أكبر مستطيل كحاوية" });
            d.Add("Orijinali göster", new string[] { "Show Original", "Original zeigen", "Показать оригинал", "Mostrar original", "إظهار الأصلي" });
            d.Add("Dizimi göster", new string[] { "Show Nesting", "Nesting zeigen", "Показать раскрой", "Mostrar anidado", "إظهار التعشيش" });
            d.Add("Uygula", new string[] { "Apply", "Anwenden", "Применить", "Aplicar", "تطبيق" });
            // "TAMAM" and "Tamam" are separate keys because comparison is case-sensitive, so each
            // spelling needs its own entry.
            d.Add("TAMAM", new string[] { "OK", "OK", "ОК", "ACEPTAR", "موافق" });
            d.Add("İptal", new string[] { "Cancel", "Abbrechen", "Отмена", "Cancelar", "إلغاء" });
            d.Add("Tekerlek: Yakınlaştır • Orta Tuş: Kaydır • Parça Sürükle: Taşı • Sağ Tık: Menü", new string[] { "Wheel: Zoom • Middle: Pan • Drag Part: Move • Right Click: Menu", "Rad: Zoom • Mittelklick: Schieben • Ziehen: Bewegen • Rechtsklick: Menü", "Колесо: Масштаб • Средняя: Сдвиг • Перетащить: Двигать • ПКМ: Меню", "Rueda: Zoom • Central: Mover • Arrastrar: Mover • Clic der.: Menú", "العجلة: تكبير • الوسط: تحريك • السحب: نقل • يمين: القائمة" });
            d.Add("Dizmek için 'Uygula' butonuna basın", new string[] { "Click 'Apply' to calculate nesting", "Klicken Sie auf 'Anwenden'", "Нажмите 'Применить' для раскроя", "Pulsa 'Aplicar' para anidar", "اضغط 'تطبيق' لحساب التعشيش" });
            d.Add("IXBETRA 3D - Hesap Eşleştirme", new string[] { "IXBETRA 3D - Account Link", "IXBETRA 3D - Konto verknüpfen", "IXBETRA 3D - Привязка аккаунта", "IXBETRA 3D - Vincular cuenta", "IXBETRA 3D - ربط الحساب" });
            d.Add("IXBETRA 3D OTOMATİK HESAP BAĞLANTISI", new string[] { "IXBETRA 3D AUTOMATIC ACCOUNT LINK", "IXBETRA 3D AUTOMATISCHE KONTOVERKNÜPFUNG", "АВТОМАТИЧЕСКАЯ ПРИВЯЗКА IXBETRA 3D", "VINCULACIÓN AUTOMÁTICA IXBETRA 3D", "الربط التلقائي لحساب IXBETRA 3D" });
            d.Add("Veya web sitesinde giriş yaptığınız e-posta adresinizi doğrudan aşağıya yazabilirsiniz:", new string[] { "Or enter the email address you signed in with on the website:", "Oder geben Sie Ihre Website-E-Mail-Adresse direkt unten ein:", "Или введите ваш e-mail с сайта напрямую ниже:", "O escribe directamente el correo con el que iniciaste sesión:", "أو اكتب البريد الإلكتروني الذي سجلت به في الموقع أدناه:" });
            d.Add("Eşleştir & Bağla", new string[] { "Link & Connect", "Verknüpfen", "Привязать", "Vincular", "ربط وتوصيل" });
            d.Add("Tamam", new string[] { "OK", "OK", "ОК", "Aceptar", "موافق" });
            d.Add("IXBETRA 3D - Destek & Öneri Hattı", new string[] { "IXBETRA 3D - Support & Feedback", "IXBETRA 3D - Support & Feedback", "IXBETRA 3D - Поддержка", "IXBETRA 3D - Soporte y Sugerencias", "IXBETRA 3D - الدعم والاقتراحات" });
            d.Add("🔄 Yenile", new string[] { "🔄 Refresh", "🔄 Aktualisieren", "🔄 Обновить", "🔄 Actualizar", "🔄 تحديث" });
            d.Add("💬 IXBETRA 3D Destek & Öneri Hattı", new string[] { "💬 IXBETRA 3D Support & Feedback", "💬 IXBETRA 3D Support & Feedback", "💬 IXBETRA 3D Поддержка", "💬 Soporte IXBETRA 3D", "💬 دعم واقتراحات IXBETRA 3D" });
            d.Add("Mesaj geçmişi yükleniyor...", new string[] { "Loading message history...", "Nachrichten werden geladen...", "Загрузка сообщений...", "Cargando mensajes...", "جاري تحميل الرسائل..." });
            d.Add("İletişim E-Posta Adresiniz (Yanıt alabilmek için):", new string[] { "Your Contact Email (to receive replies):", "Ihre Kontakt-E-Mail (für Antworten):", "Ваш e-mail (для получения ответа):", "Tu correo de contacto (para respuestas):", "بريدك الإلكتروني (لتلقي الردود):" });
            d.Add("Konu / Kategori:", new string[] { "Subject / Category:", "Betreff / Kategorie:", "Тема / Категория:", "Asunto / Categoría:", "الموضوع / الفئة:" });
            d.Add("Mesajınız doğrudan yönetici paneline iletilir.", new string[] { "Your message is sent directly to our support team.", "Ihre Nachricht wird direkt an unser Support-Team gesendet.", "Ваше сообщение отправляется напрямую команде поддержки.", "Tu mensaje se envía directamente a soporte.", "تُرسل رسالتك مباشرة إلى فريق الدعم." });
            d.Add("📨 Mesajı Gönder", new string[] { "📨 Send Message", "📨 Nachricht senden", "📨 Отправить", "📨 Enviar mensaje", "📨 إرسال الرسالة" });
            // The table is filled before the language is picked, and both are set before any
            // member of the class can be used.
            _dict = d;
            _current = LoadOrDetect();
        }

        /// <summary>
        /// Read-only from outside. Change it through SetLanguage or CycleNext so that the choice is
        /// also saved.
        /// </summary>
        public static string Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Only Arabic is right-to-left. TranslateTree applies this to every FrameworkElement it
        /// visits.
        /// </summary>
        public static bool IsRtl
        {
            get { return _current == "ar"; }
        }

        /// <summary>
        /// Any code not listed, which can only be "en", falls through to the default label.
        /// </summary>
        public static string FlagLabel
        {
            get
            {
                switch (_current)
                {
                    case "tr": return "TR";
                    case "de": return "DE";
                    case "ru": return "RU";
                    case "es": return "ES";
                    case "ar": return "AR";
                }
                return "EN";
            }
        }

        /// <summary>
        /// Same mapping as FlagLabel with a globe prefix; for example "de" gives "🌐 DE".
        /// </summary>
        public static string DisplayBadge
        {
            get
            {
                switch (_current)
                {
                    case "tr": return "🌐 TR";
                    case "de": return "🌐 DE";
                    case "ru": return "🌐 RU";
                    case "es": return "🌐 ES";
                    case "ar": return "🌐 AR";
                }
                return "🌐 EN";
            }
        }

        /// <summary>
        /// Tries the saved file first, then the UI culture, then "en". Each step has its own catch,
        /// so an unreadable file still lets detection run. Nothing is written here, so a detected
        /// language is saved only once SetLanguage is called.
        /// </summary>
        private static string LoadOrDetect()
        {
            try
            {
                if (File.Exists(LangFilePath))
                {
                    // Trimming and lowercasing let a file holding " DE" and a newline count as
                    // "de". Any other content, such as "fr" or an empty file, is ignored and
                    // detection goes on.
                    string saved = (File.ReadAllText(LangFilePath) ?? "").Trim().ToLowerInvariant();
                    if (Array.IndexOf(Supported, saved) >= 0)
                    {
                        return saved;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Uses only the two-letter language part. A UI culture of es-MX gives "es"; fr-FR
                // gives "fr", which is unsupported, so the result is "en".
                string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                if (Array.IndexOf(Supported, system) >= 0)
                {
                    return system;
                }
            }
            catch
            {
            }
            return "en";
        }

        /// <summary>
        /// Null, blank or unsupported codes become "en" instead of failing. _current changes before
        /// the save is tried, so a failed write still switches the language for this session and is
        /// lost only at the next start. No UI is touched here; text already on screen changes only
        /// when TranslateTree runs again.
        /// </summary>
        public static void SetLanguage(string code)
        {
            string lang = (code ?? "en").Trim().ToLowerInvariant();
            if (Array.IndexOf(Supported, lang) < 0)
            {
                lang = "en";
            }
            _current = lang;
            try
            {
                string dir = Path.GetDirectoryName(LangFilePath);
                // The folder may not exist on the first save, so it is created before
                // WriteAllText. Any I/O or permission failure is ignored by the catch below.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(LangFilePath, lang);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves to the next code in Supported and wraps around. From "ar" at index 5, (5 + 1) % 6
        /// gives 0, so the result is "tr". Because _current is always in Supported, index is never
        /// -1.
        /// </summary>
        public static string CycleNext()
        {
            int index = Array.IndexOf(Supported, _current);
            string next = Supported[(index + 1) % Supported.Length];
            SetLanguage(next);
            return next;
        }

        /// <summary>
        /// Returns the input unchanged when it is null or empty, when the language is Turkish, or
        /// when the exact text has no entry, so untranslated strings stay visible in Turkish. For
        /// "Uygula" under "de", the lookup takes index 1 and gives "Anwenden".
        /// </summary>
        public static string TranslateText(string turkishText)
        {
            if (string.IsNullOrEmpty(turkishText))
            {
                return turkishText;
            }
            if (_current == "tr")
            {
                return turkishText;
            }
            string[] translations;
            if (_dict.TryGetValue(turkishText, out translations))
            {
                // The case order matches the array layout. "tr" never reaches this switch because
                // of the early return above.
                switch (_current)
                {
                    case "en": return translations[0];
                    case "de": return translations[1];
                    case "ru": return translations[2];
                    case "es": return translations[3];
                    case "ar": return translations[4];
                }
            }
            return turkishText;
        }

        /// <summary>
        /// Once text is recorded for elem in map (the content table when none is given), that
        /// text is always returned and currentVal is ignored.
        /// So after a switch from English to German the lookup still uses the Turkish key, not
        /// "Apply". Empty text is never recorded, which lets an element that is blank on the first
        /// pass record its text on a later one.
        /// </summary>
        private static string GetOriginalAndStore(object elem, string currentVal, ConditionalWeakTable<object, string> map = null)
        {
            map = map ?? _origTextMap;
            // A null element cannot be a table key, so its text is passed through unrecorded.
            if (elem == null)
            {
                return currentVal;
            }
            string original;
            if (map.TryGetValue(elem, out original))
            {
                return original;
            }
            if (!string.IsNullOrEmpty(currentVal))
            {
                map.Add(elem, currentVal);
                return currentVal;
            }
            return currentVal;
        }

        /// <summary>
        /// Recursive and depth-first over the logical tree, so only elements reachable through
        /// logical children are visited, not the parts of control templates. FlowDirection is set
        /// on every FrameworkElement, including when switching back from Arabic, so running this
        /// after each language change keeps the layout direction in step.
        /// </summary>
        public static void TranslateTree(DependencyObject root)
        {
            if (root == null)
            {
                return;
            }

            FrameworkElement element = root as FrameworkElement;
            if (element != null)
            {
                element.FlowDirection = IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            }

            Window window = root as Window;
            // A window title is not content, so it is handled on its own. An empty title is left
            // alone and not recorded.
            if (window != null && !string.IsNullOrEmpty(window.Title))
            {
                string original = GetOriginalAndStore(window, window.Title, _origHeaderMap);
                window.Title = TranslateText(original);
            }

            HeaderedContentControl headered = root as HeaderedContentControl;
            // Only string headers, such as those of TabItem and GroupBox, are translated. Headers
            // of any other type are left as they are.
            if (headered != null && headered.Header is string)
            {
                string header = (string)headered.Header;
                if (!string.IsNullOrEmpty(header))
                {
                    string original = GetOriginalAndStore(headered, header, _origHeaderMap);
                    headered.Header = TranslateText(original);
                }
            }

            // For a TextBlock only its Text is translated. String Content of buttons, check boxes
            // and combo box items is handled in the else branch.
            TextBlock textBlock = root as TextBlock;
            if (textBlock != null && !string.IsNullOrEmpty(textBlock.Text))
            {
                string original = GetOriginalAndStore(textBlock, textBlock.Text);
                textBlock.Text = TranslateText(original);
            }
            else
            {
                ContentControl contentControl = root as ContentControl;
                // Non-string content, such as a panel, is not replaced here. Any text inside it is
                // reached by the recursion below.
                if (contentControl != null && contentControl.Content is string)
                {
                    string content = (string)contentControl.Content;
                    if (!string.IsNullOrEmpty(content))
                    {
                        string original = GetOriginalAndStore(contentControl, content);
                        contentControl.Content = TranslateText(original);
                    }
                }
            }

            // Children are visited after the parent's own text is set. Children that are not
            // DependencyObjects, such as plain string content, are skipped because they cannot be
            // walked further.
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject childObject = child as DependencyObject;
                if (childObject != null)
                {
                    TranslateTree(childObject);
                }
            }
        }
    }
}
