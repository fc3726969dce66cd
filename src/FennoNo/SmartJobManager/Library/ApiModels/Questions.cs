/*
 * List of questions that can turn itself into an Answers map; each question splits its fields into
 * button fields and all other inputs.
 */
using System.Collections.Generic;
using System.Linq;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class Questions : List<Question>
	{
		public Answers Answers
		{
			get
			{
				// Built fresh on every read, so it reflects the fields' current values.
				return new Answers(this);
			}
		}
	}

	public class Question
	{
		public object Id { get; set; }

		public QuestionTypes Type { get; set; }

		public string Name { get; set; }

		public int Version { get; set; }

		public List<Field> Fields { get; set; }

		public IEnumerable<Field> Inputs => Fields.Where(x => !(x is ButtonField));

		public IEnumerable<ButtonField> Buttons => Fields.OfType<ButtonField>();
	}
}
