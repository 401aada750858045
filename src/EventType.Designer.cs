namespace PwdMailerService {
    public enum EventType : int {
        Information = 0,
        Error = -1,
        Warning = -2,
    }
}
