namespace arxWorker {
    public class ClsAuth {
        // Goes into the client order id of every order.
        public string workerId { get; set; }
    }
}
