/*
 * Publishes one message at a time to a durable RabbitMQ queue as UTF-8 JSON, opening and closing a
 * connection and channel on each call with host and credentials from Settings.
 */
using System.Text;
using CommonTypes;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace RabbitMq
{
    public class RabitMQProducer
    {
        private readonly string queueName;

        public RabitMQProducer(string queueName)
        {
            this.queueName = queueName;
        }

        // Declares the durable queue and publishes the message to it as JSON.
        public void SendMessage(object message)
        {
            var factory = new ConnectionFactory { HostName = Settings.RabbitMqHost, UserName = Settings.RabbitMqUser, Password = Settings.RabbitMqPassword };
            using var connection = factory.CreateConnection();
            using var channel = connection.CreateModel();
            // Redeclaring an existing queue with the same properties does nothing, but a queue
            // already declared with other properties makes this call fail.
            channel.QueueDeclare(queue: queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);

            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            channel.BasicPublish(exchange: "", routingKey: queueName, basicProperties: null, body: body);
        }
    }
}
