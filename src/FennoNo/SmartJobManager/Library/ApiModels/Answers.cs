/*
 * Flattens questions into a two-level map, from question id to a map of field id to field value,
 * ready to be sent as answers. The other constructors only pass through to Dictionary, including
 * the serialization constructor that the Serializable attribute relies on.
 */
using System;
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	[Serializable]
	public class Answers : Dictionary<object, Dictionary<object, object>>
	{
		public Answers(List<Question> questions)
		{
			foreach (var question in questions)
			{
				var answers = new Dictionary<object, object>();
				foreach (var field in question.Fields)
				{
					// Add throws ArgumentException when two fields of one question share an id,
					// and a null Fields list fails at the loop above.
					answers.Add(field.Id, field.Value);
				}

				// A repeated question id throws here as well.
				this.Add(question.Id, answers);
			}
		}

		public Answers()
		{
		}

		public Answers(int capacity) : base(capacity)
		{
		}

		public Answers(IEqualityComparer<object> comparer) : base(comparer)
		{
		}

		public Answers(IDictionary<object, Dictionary<object, object>> dictionary) : base(dictionary)
		{
		}

		public Answers(int capacity, IEqualityComparer<object> comparer) : base(capacity, comparer)
		{
		}

		public Answers(IDictionary<object, Dictionary<object, object>> dictionary, IEqualityComparer<object> comparer) : base(dictionary, comparer)
		{
		}

		protected Answers(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}
}
