namespace Soldevel.BackEnd.Infrastructures.Mcp
{
    /// <summary>
    /// Hợp đồng công khai của MCP để agent đọc được ngay sau tools/list.
    /// File này chỉ chứa văn bản, không chứa tham chiếu sống hoặc phụ thuộc bí mật trong sản xuất.
    /// Agent hiểu đúng toàn bộ trách nhiệm sinh nội dung trước khi bắt đầu gọi công cụ
    /// </summary>
    public static class McpServerContract
    {
        /// <summary>
        /// Phiên bản là một chuỗi đã sửa đổi
        /// </summary>
        public const string Version = "0.3";

        /// <summary>
        /// Ngày bắt đầu áp dụng hợp đồng này và bắt buộc giữ song song trước khi loại bỏ cơ chế cũ
        /// </summary>
        public const string EffectiveDate = "2026-09-13";

        /// <summary>
        /// Mốc song song vẫn được giữ để FE hoặc agent đang nghỉ từ bản trước gọi kèm không bị nhầm lẫn giữa contract và quy tắc dữ liệu
        /// </summary>
        public const string Stamp = "contract: " + Version + " — " + EffectiveDate;

        /// <summary>
        /// Ngày kỳ vọng để bắt buộc loại bỏ ô chờ cũ
        /// </summary>
        public const string NgayBoOCho = "2026-09-12";

        /// <summary>
        /// This text goes word for word into Instructions, which agents read as their contract. The
        /// NgayBoOCho value and the role rule here (needs_data is the only status a Draft role can
        /// set) must match what the server enforces, or agents will call in ways that fail.
        /// </summary>
        public const string QuyTacSoLieu = "SỐ LIỆU: viết bài TRỌN VẸN, KHÔNG để ô chờ [[CẦN …]] (cơ chế ô chờ bỏ từ " + NgayBoOCho + "). "
            + "Số chưa chắc thì viết định tính (\"tuỳ tuyến và khối lượng\", \"gọi tổng đài để báo giá\") — không bịa số — rồi liệt kê thứ cần người thật xác nhận vào brief.data_needed; "
            + "nó hiện ở tab Brief của màn duyệt. Cả bài phụ thuộc số chưa có thì vẫn lưu nháp, sau đó set_article_status status=needs_data kèm reason "
            + "(needs_data là đích DUY NHẤT role ContentStore.Draft tự chuyển được; hold/rejected/needs_rewrite trả FORBIDDEN vì là việc của người duyệt). "
            + "Ghi chú trong brief (data_needed, editorial_notes, audience) KHÔNG lên website nên cổng chặn chỉ cảnh báo chứ không chặn ở đó — cứ viết ghi chú bằng lời tự nhiên, không phải né chữ.";

        /// <summary>
        /// A short form of the same rule for the placeholder case. If QuyTacSoLieu changes, change
        /// this one too so the two don't contradict each other.
        /// </summary>
        public const string CachLamThayOCho = "viết thẳng số vào bài, số chưa có thì ghi vào brief.data_needed hoặc để bài ở needs_data kèm lý do";

        /// <summary>
        /// All parts are const, so the full text is fixed at compile time. Stamp carries Version,
        /// so bump Version whenever the wording changes. Tool names written in the text
        /// (list_topics, check_slug, update_article and the rest) must match the registered tool
        /// names exactly.
        /// </summary>
        public const string Instructions = "Kho nội dung AI của Hoa Sen Cargo (hoasencargo.example). " + Stamp + ". "
            + "Mô tả tool + chỉ dẫn này là HỢP ĐỒNG DUY NHẤT: tài liệu nào ghi khác (kể cả đặc tả docs/dac-ta-content-store.md) thì tin mô tả tool và báo lại cho đội phát triển. "
            + "Quy trình một lượt viết: list_topics (queued) → list_service_pages + check_slug → create_article_draft cho từng đề → append_run_log. "
            + "Vòng viết lại bài cũ (từ 0.3): list_articles status=needs_rewrite → đọc status_reason của từng dòng để biết người duyệt đòi sửa gì → get_article → update_article (sửa đạt thì bài tự về pending_review) → append_run_log. "
            + "Hàng đợi đó do NGƯỜI DUYỆT lập, không tự đánh dấu bài của người khác là cần viết lại. "
            + "Mọi tham số viết snake_case; kết quả luôn là {success, data, error_code, message, errors[], warnings[], extra}. "
            + "Khi success=false hãy đọc errors[].field/position để sửa đúng chỗ rồi gọi lại; ALREADY_EXISTS nghĩa là bài đã có — dùng update_article. "
            + "Không bịa URL nội bộ: chỉ link tới trang từ list_service_pages. "
            + QuyTacSoLieu + " "
            + "Chuỗi [[CẦN …]] còn sót KHÔNG chặn đăng nữa nhưng bị XOÁ khỏi bản gửi sang website (kèm cảnh báo LEGACY_PLACEHOLDER trong warnings[]), "
            + "nên câu chứa nó sẽ lên trang trong tình trạng cụt — đừng để lại.";
    }
}
