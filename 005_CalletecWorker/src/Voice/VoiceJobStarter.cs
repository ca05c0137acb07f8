namespace Calletec.Worker.Voice;
