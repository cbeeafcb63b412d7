/*
 * Script wrapper around an IProcessor that exposes start and stop. Each one sets the processor's
 * running flag through IsRunning, and any failure is rethrown as a script Error that carries only
 * the original message.
 */
using Flower.Services;
using Jurassic;
using Jurassic.Library;
using System;
using Flower.Directory.Scripting;
using Flower.Directory.Util;
using Flower.Services.Data;

namespace Flower.Directory.Management.Scripting
{
    public class ProcessorObject : ObjectInstance
    {
        private readonly IProcessor _processor;

        public ProcessorObject(ObjectInstance prototype, IProcessor processor) : base(prototype)
        {
            _processor = processor;
            // Registers the JSFunction-marked methods on this instance; without it, scripts cannot
            // call start or stop.
            PopulateFunctions();
        }

        [JSFunction(Name = "start")]
        public void Start()
        {
            try {
                _processor.IsRunning(true);
            }
            catch(Exception ex) {
                throw new JavaScriptException(ErrorType.Error, ex.Message);
            }
        }

        [JSFunction(Name = "stop")]
        public void Stop()
        {
            try {
                _processor.IsRunning(false);
            }
            catch(Exception ex) {
                throw new JavaScriptException(ErrorType.Error, ex.Message);
            }
        }
    }
}
